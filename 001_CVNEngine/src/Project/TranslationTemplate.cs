using System.Text;
using CVNEngine.Script;

namespace CVNEngine.Project;

/// <summary>
/// Writes what a translator fills in, under <c>tl/&lt;language&gt;/</c>: a
/// <c>translate &lt;language&gt; &lt;id&gt;:</c> block for each line of dialogue, beside the
/// script it comes from, and one <c>translate &lt;language&gt; strings:</c> block for the texts
/// that go through <see cref="Translation.Str"/>. Every entry starts as a copy of the original, so
/// the game reads the same in that language until someone translates it.
/// </summary>
public static class TranslationTemplate
{
    /// <summary>
    /// The words the player draws itself; its Ui passes every label through Translation.Str. The
    /// engine can't see the player's code, so they are listed here: keep them in step with it.
    /// </summary>
    private static readonly string[] PlayerWords =
    [
        // the title screen, the game menu's tabs and the quick menu (VnGame.BuiltinScreens.cs)
        "Start", "Load", "Preferences", "Quit", "Return", "History", "Save", "Main Menu",
        "Back", "Skip", "Auto", "Q.Save", "Q.Load", "Prefs",
        // the history and preferences pages (VnGame.BuiltinScreens.cs)
        "Nothing has been said yet.", "Display", "Window", "Fullscreen", "Unseen Text", "Mute", "Mute All",
        "Language", "Default", "Text Speed", "Auto-Forward Time", "Music Volume", "Sound Volume", "Voice Volume",
        // the save and load pages (VnGame.SaveLoad.cs)
        "Empty Slot", "Delete", "A", "Q",
        // the confirm box (VnGame.SaveLoad.cs) and the messages it asks (VnGame.cs, VnGame.ScreenActions.cs)
        "Yes", "No", "Are you sure?",
        "Are you sure you want to overwrite your save?",
        "Loading will lose unsaved progress.\nAre you sure you want to do this?",
        "Are you sure you want to quit?",
        "Are you sure you want to return to the main menu?\nThis will lose unsaved progress.",
        "Are you sure you want to delete this save?",
        // the shop and the bag (VnGame.BuiltinScreens.cs)
        "Buy", "Leave", "Bag", "Empty.", "Close",
        // the say box while auto-forward is on (VnGame.BuiltinScreens.cs)
        "auto",
        // notifications (VnGame.cs, VnGame.ScreenDrawing.cs)
        "Saved", "Quick save complete.", "Reloaded scripts", "Couldn't open the link",
    ];

    /// <summary>
    /// Adds an entry for everything that has none yet in <paramref name="language"/>, so a second
    /// run adds nothing. Returns each file added to (relative to the project root) with how many
    /// entries it got; an empty list means everything already has one.
    /// </summary>
    public static List<(string File, int Count)> Generate(GameProject project, string language)
    {
        var program = project.Program!;
        var added = new List<(string File, StringBuilder Text, int Count)>();
        void Add(string file, string entries, int count)
        {
            int i = added.FindIndex(a => a.File == file);
            if (i < 0) { added.Add((file, new StringBuilder(), 0)); i = added.Count - 1; }
            added[i] = (file, added[i].Text.Append(entries), added[i].Count + count);
        }

        // Dialogue, menu captions included: the block holds the line itself, to be rewritten.
        program.Translations.TryGetValue(language, out var translatedLines);
        foreach (var instr in program.Code)
        {
            var say = instr as SayInstr ?? (instr as MenuInstr)?.Prompt;
            if (say?.LineId is not { } lineId || translatedLines?.ContainsKey(Translation.Id(lineId)) == true) continue;
            string line = (say.Speaker == null ? "" : (say.SpeakerIsName ? Quote(say.Speaker) : say.Speaker) + " ") + Quote(say.Text);
            Add(TlFile(language, say.Pos.File),
                $"# {say.Pos.File}:{say.Pos.Line}\ntranslate {language} {Translation.Id(lineId)}:\n\n    # {line}\n    {line}\n\n", 1);
        }

        // Strings: what the runtime and the player look up with Translation.Str.
        program.Strings.TryGetValue(language, out var translatedStrings);
        var strings = new List<(string Text, string Where)>();
        var seen = new HashSet<string>();
        void Str(string? text, string where)
        {
            if (!string.IsNullOrEmpty(text) && translatedStrings?.ContainsKey(text) != true && seen.Add(text))
                strings.Add((text, where));
        }
        // _("...") and __("...") mark a text anywhere in an expression.
        void Marked(Expr? e, SourcePos at)
        {
            switch (e)
            {
                case CallExpr { Function: "_" or "__", Args: [LiteralExpr { Value: string s }, ..] }: Str(s, $"{at.File}:{at.Line}"); break;
                case CallExpr c: foreach (var a in c.Args.Concat(c.Named.Values)) Marked(a, at); break;
                case ListExpr l: foreach (var item in l.Items) Marked(item, at); break;
                case BinaryExpr b: Marked(b.Left, at); Marked(b.Right, at); break;
                case CondExpr c: Marked(c.Then, at); Marked(c.Else, at); break;
            }
        }
        // text, textbutton and label show their first argument through Translation.Str.
        void Screen(IEnumerable<SNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node is SElement el)
                {
                    if (el.Kind is "text" or "textbutton" or "label" && el.Positional is [LiteralExpr { Value: string s }, ..])
                        Str(s, $"{el.Pos.File}:{el.Pos.Line}");
                    foreach (var e in el.Positional.Concat(el.Props.Select(p => p.Val))) Marked(e, el.Pos);
                    Screen(el.Children);
                }
                else if (node is SIf sif) foreach (var (_, body) in sif.Branches) Screen(body);
                else if (node is SFor sfor) Screen(sfor.Body);
            }
        }

        // A character's name is drawn through the player's Ui.
        foreach (var c in program.Characters.Values)
        {
            if (c.Name is LiteralExpr { Value: string name }) Str(name, $"{c.Pos.File}:{c.Pos.Line}");
            Marked(c.Name, c.Pos);
            foreach (var e in c.Props?.Values ?? Enumerable.Empty<Expr>()) Marked(e, c.Pos);
        }
        foreach (var d in program.Defines) Marked(d.Value, d.Pos);
        foreach (var d in program.Defaults) Marked(d.Value, d.Pos);
        foreach (var instr in program.Code)
        {
            switch (instr)
            {
                case MenuInstr menu:
                    foreach (var option in menu.Options) Str(option.Text, $"{menu.Pos.File}:{menu.Pos.Line}");
                    break;
                case InputInstr input:
                    // the prompt is drawn through the player's Ui
                    var prompt = input.Args.Count > 0 ? input.Args[0] : input.Named.GetValueOrDefault("prompt");
                    if (prompt is LiteralExpr { Value: string p }) Str(p, $"{input.Pos.File}:{input.Pos.Line}");
                    foreach (var e in input.Args.Concat(input.Named.Values)) Marked(e, input.Pos);
                    break;
                case ExprInstr x: Marked(x.Expr, x.Pos); break;
                case AssignInstr a: Marked(a.Value, a.Pos); break;
            }
        }
        foreach (var screen in program.Screens.Values) Screen(screen.Body);
        foreach (var word in PlayerWords) Str(word, "the player's own words");

        if (strings.Count > 0)
        {
            var block = new StringBuilder($"translate {language} strings:\n\n");
            string? last = null;
            foreach (var (text, where) in strings)
            {
                // where it comes from, once for a run of entries from the same place
                if (where != last) block.Append($"    # {last = where}\n");
                block.Append($"    old {Quote(text)}\n    new {Quote(text)}\n\n");
            }
            Add($"tl/{language}/strings.vns", block.ToString(), strings.Count);
        }

        foreach (var (file, text, _) in added)
        {
            var path = Path.Combine(project.Root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // an earlier run's file is added to, never rewritten: it may hold translations by now
            if (File.Exists(path) && new FileInfo(path).Length > 0) text.Insert(0, '\n');
            File.AppendAllText(path, text.ToString());
        }
        return added.Select(a => (a.File, a.Count)).ToList();
    }

    /// <summary>The file a script's dialogue goes to: its path under <c>scripts/</c>, moved to <c>tl/&lt;language&gt;/</c>.</summary>
    private static string TlFile(string language, string script) =>
        $"tl/{language}/" + (script.StartsWith("scripts/") ? script["scripts/".Length..] : Path.GetFileName(script));

    /// <summary>Text in quotes, escaped the way the tokenizer reads it back.</summary>
    private static string Quote(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
}
