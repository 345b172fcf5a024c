namespace CVNEngine.Script;

/// <summary>Lines of dialogue re-said in another language.</summary>
public sealed record TranslateStmt(string Language, string Id, IReadOnlyList<SayStmt> Lines, SourcePos Pos)
    : Stmt(Pos);

/// <summary>`translate french strings:` — whole strings for one language.</summary>
public sealed record TranslateStringsStmt(
    string Language, IReadOnlyList<(string Old, string New)> Pairs, SourcePos Pos) : Stmt(Pos);

/// <summary>
/// Which language a <c>_()</c> is reading, and where to look for the text. A process-wide
/// setting rather than something threaded through every evaluation.
/// </summary>
public static class Translation
{
    /// <summary>Null is the language the program text is written in.</summary>
    public static string? Language { get; set; }

    /// <summary>
    /// While this or Language is null, Str returns its text unchanged and Lines returns null.
    /// </summary>
    public static GameProgram? Program { get; set; }

    /// <summary>The identifier a line's translation is keyed by.</summary>
    public static string Id(string lineId) => lineId.Replace(':', '_').Replace('.', '_').ToLowerInvariant();

    /// <summary>The translated text, or the text as written if there is no translation of it.</summary>
    public static string Str(string s)
    {
        // If there is no language, no program, or no strings for this language, the text is
        // returned as written, not an error.
        if (Language == null || Program == null
            || !Program.Strings.TryGetValue(Language, out var map))
        {
            return s;
        }
        return map.TryGetValue(s, out string? translated) ? translated : s;
    }

    /// <summary>The dialogue said in another language, if there is any.</summary>
    public static IReadOnlyList<SayStmt>? Lines(string lineId)
    {
        if (Language == null || Program == null
            || !Program.Translations.TryGetValue(Language, out var map))
        {
            return null;
        }
        // The id is normalized first, so "Start:1.2" and "start_1_2" both find the lines under
        // "start_1_2".
        return map.TryGetValue(Id(lineId), out var lines) ? lines : null;
    }
}
