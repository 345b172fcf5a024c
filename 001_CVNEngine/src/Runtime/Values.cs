namespace CVNEngine.Runtime;

/// <summary>
/// Truthiness for script values.
///
/// Booleans are their own truth. Numbers are true unless zero; strings
/// unless empty; lists and records unless empty. Anything else -- a
/// character, an enum -- is true, so a function can return one and still
/// be the condition of an if.
/// </summary>
public static class Values
{
    /// <summary>
    /// Only doubles count as numbers here, so an int that has not been through Normalize falls to
    /// the last arm and is always true, even when zero.
    /// </summary>
    public static bool Truthy(object v) => v switch
    {
        bool b                         => b,
        double d                       => d != 0.0,
        string s                       => s.Length > 0,
        System.Collections.ICollection c => c.Count > 0,
        null                           => false,
        _                              => true,
    };

    /// <summary>
    /// Folds the numeric types and JsonElement down to what script
    /// actually uses, so a value in a script is the same value whether a
    /// function made it or a save file did.
    /// </summary>
    public static object Normalize(object v) => v switch
    {
        int i               => (double)i,
        long l              => (double)l,
        float f             => (double)f,
        decimal m           => (double)m,
        System.Text.Json.JsonElement e => FromJson(e),
        _                   => v,
    };

    /// <summary>
    /// Every JSON number becomes a double. Arrays and objects become List&lt;object&gt; and
    /// Dictionary&lt;string, object&gt;, the shapes Display and TypeName know. JSON null gives
    /// null.
    /// </summary>
    public static object FromJson(System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Number   => e.GetDouble(),
        System.Text.Json.JsonValueKind.String   => e.GetString(),
        System.Text.Json.JsonValueKind.True     => true,
        System.Text.Json.JsonValueKind.False    => false,
        System.Text.Json.JsonValueKind.Array    => e.EnumerateArray().Select(FromJson).ToList(),
        System.Text.Json.JsonValueKind.Object   =>
            e.EnumerateObject().ToDictionary(p => p.Name, p => FromJson(p.Value)),
        _ => null,
    };

    /// <summary>A number out of a value, whether it is one or a bool.</summary>
    public static bool TryNumber(object v, out double d)
    {
        switch (v)
        {
            case double x: d = x; return true;
            // A bool stands for 1 or 0, which is why AreEqual finds true equal to 1.0.
            case bool b:   d = b ? 1 : 0; return true;
            // Anything else, an int included, is not a number; d is still set, as out requires.
            default:       d = 0; return false;
        }
    }

    /// <summary>
    /// A string with the case, quote and translation flags applied, in the
    /// order they were written.
    /// </summary>
    public static string Convert(string s, string flags)
    {
        // Flags apply left to right, so order matters: "lc" turns "HELLO" into "Hello", while "cl"
        // gives "hello". Unknown flags are skipped, and empty flags return s unchanged.
        foreach (char f in flags)
        {
            s = f switch
            {
                'u' => s.ToUpperInvariant(),
                'l' => s.ToLowerInvariant(),
                'c' => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s,
                'q' => s.Replace("{", "{{"),
                't' => Translate?.Invoke(s) ?? s,
                _   => s,
            };
        }
        return s;
    }

    /// <summary>
    /// The translation the 't' flag applies, when one is set. Without it
    /// the string is left as it is.
    /// </summary>
    public static System.Func<string, string> Translate { get; set; }

    /// <summary>
    /// How a value reads in a line of text.
    ///
    /// Whole numbers show without a decimal point, lists as [a, b], and
    /// null as None. It is not <c>ToString</c>, which the C# code uses and
    /// which shows a list as its type name.
    /// </summary>
    public static string Display(object v) => v switch
    {
        null          => "None",
        bool b        => b ? "True" : "False",
        double d      => d == System.Math.Floor(d) && System.Math.Abs(d) < 1e15
            ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        string s      => s,
        List<object> l => "[" + string.Join(", ", l.Select(Display)) + "]",
        _             => v.ToString() ?? "",
    };

    public static bool AreEqual(object a, object b)
    {
        // Null equals only null.
        if (a is null || b is null) return a == b;
        // Values compare as numbers only when one side is a double. Then true equals 1.0, but true
        // against true goes to Equals below.
        if (TryNumber(a, out var x) && TryNumber(b, out var y) && (a is double || b is double))
            return x == y;
        // Strings compare by content, and lists and records by reference, so two separate lists
        // holding the same items are not equal.
        return a.Equals(b);
    }

    /// <summary>
    /// What a value is, in words, for messages such as "expected text but
    /// got a number".
    /// </summary>
    public static string TypeName(object v) => v switch
    {
        null                         => "None",
        bool                         => "True/False",
        double                       => "a number",
        string                       => "text",
        List<object>                 => "a list",
        Dictionary<string, object>   => "a record",
        _                            => v.GetType().Name,
    };
}
