using System.Text;
using CVNEngine.Runtime;

namespace CVNEngine.Saves;

/// <summary>
/// The functions ren'py offers a saves screen for reading the save files themselves and for
/// paging through them. `FileSlots.Saves` is the game's <see cref="SaveManager"/>; without one
/// each reports an empty slot, which is what they report for a slot with no file behind it.
/// </summary>
public static class FileSlots
{
    public static SaveManager? Saves { get; set; }

    // What a slot's save says about itself is cached until a save is written or deleted.
    private static readonly Dictionary<string, SaveInfo?> Cache = new();

    /// <summary>The page the game is currently on.</summary>
    public static string Page { get; set; } = "1";

    /// <summary>A save was written or deleted, so the slots are read again.</summary>
    public static void Invalidate() => Cache.Clear();

    /// <summary>The page a slot belongs to — the game's, or one the screen asks about.</summary>
    public static string PageOf(object? page) => page != null ? Values.Display(page) : Page;

    /// <summary>The name of a slot on the given page, or on the current one.</summary>
    public static string Slot(object? name, object? page = null)
    {
        // With page "1" and name 3 this gives "1-3".
        return PageOf(page) + "-" + Values.Display(name);
    }

    /// <summary>The file I/O functions take either a slot's name or the whole slot name.</summary>
    public static string SlotFromAction(ScreenAction a)
    {
        object name = a.Opt("name", 0) ?? "1";
        object? page = a.Opt("page", 1);
        // A name such as "auto-2" with no page is used as it is. If a page is given it is always
        // prefixed, so "1-3" on page 2 becomes "2-1-3".
        if (name is string nm && nm.Contains('-') && page == null) return nm;        // already the whole slot name
        return Slot(name, page);
    }

    /// <summary>What a save in the folder says about itself, or null if there is none.</summary>
    public static SaveInfo? Info(string slot)
    {
        if (Saves == null) return null;
        // An empty slot is cached as null too, so it is not looked up again until Invalidate.
        if (Cache.TryGetValue(slot, out var cached)) return cached;
        SaveInfo? info = null;
        // A save that cannot be read counts as an empty slot, but is not cached, so a file that
        // was briefly unreadable is read again next time.
        try { info = Saves.Exists(slot) ? Saves.Read(slot)?.Info : null; }
        catch (Exception) { return null; }
        Cache[slot] = info;
        return info;
    }

    public static bool Loadable(string slot) => Info(slot) != null;

    /// <summary>
    /// The page before or after the current one, or null where there is none. With a maximum
    /// and wrapping the count goes around; without a maximum only the first page bounds it.
    /// </summary>
    public static string? Step(int delta, int? max, bool wrap)
    {
        // A page that is not a number, like "auto", starts at 0 or 2. A step of +1 or -1 then
        // lands on page 1.
        if (!int.TryParse(Page, out int page)) page = delta > 0 ? 0 : 2;
        page += delta;
        if (page < 1)
        {
            if (!wrap || max == null) return null;
            // With wrapping, stepping back from page 1 goes to the last page. With max 5 that is
            // page 5.
            page = (int)max;
        }
        if (max is int m && page > m)
        {
            if (!wrap) return null;
            // With max 5, stepping forward from page 5 wraps to page 1.
            page = 1;
        }
        return page.ToString();
    }

    /// <summary>Formats a date with `%`-directives; a leading `{#...}` is dropped.</summary>
    public static string Strftime(DateTime t, string format)
    {
        if (format.StartsWith("{#"))
        {
            // A "{#" with no closing brace leaves the format as it is.
            int close = format.IndexOf('}');
            if (close > 0) format = format[(close + 1)..];
        }
        var sb = new StringBuilder();
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        for (int k = 0; k < format.Length; k++)
        {
            // A lone '%' at the end of the format is copied as it is.
            if (format[k] != '%' || k + 1 >= format.Length) { sb.Append(format[k]); continue; }
            char directive = format[++k];
            sb.Append(directive switch
            {
                'A' => t.ToString("dddd", culture),
                'a' => t.ToString("ddd", culture),
                'B' => t.ToString("MMMM", culture),
                'b' => t.ToString("MMM", culture),
                'd' => t.ToString("dd", culture),
                'm' => t.ToString("MM", culture),
                'Y' => t.ToString("yyyy", culture),
                'y' => t.ToString("yy", culture),
                'H' => t.ToString("HH", culture),
                'I' => t.ToString("hh", culture),
                'M' => t.ToString("mm", culture),
                'S' => t.ToString("ss", culture),
                'p' => t.ToString("tt", culture),
                'j' => t.DayOfYear.ToString("000"),
                '%' => "%",
                _ => "%" + directive,
            });
        }
        return sb.ToString();
    }
}

/// <summary>What a save says about itself, without the game state.</summary>
public sealed class SaveInfo
{
    public int Version { get; set; } = SaveManager.FormatVersion;
    public string Slot { get; set; } = "";
    public string ProgramHash { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public string? Preview { get; set; }
    public string? Label { get; set; }
}
