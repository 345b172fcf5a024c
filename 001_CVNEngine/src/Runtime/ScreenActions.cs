/*
 * Registers the engine's builtins with a plugin registry. Each name in the three kind sets that
 * has no leading underscore gets a builtin that packs its arguments into a ScreenAction record for
 * the screen to act on. The other builtins cover conditionals, frame images, ranges, enumeration,
 * save-slot display and inventory listing. The save-slot builtins share Named and Slot, where a
 * keyword argument overrides the positional one at a given index. Register sets CurrentOwner
 * before its first AddFunction call.
 */
namespace CVNEngine.Runtime;

using CVNEngine.Data;
using CVNEngine.Plugins;
using CVNEngine.Saves;

// A screen language "action" (jump, show, notify, queue, set, ...) parses to one of these:
// Kind is the action name, Args the positional arguments, Named the keyword ones, Scope the screen
// the action belongs to.
public sealed record ScreenAction(string Kind, IReadOnlyList<object> Args,
    IReadOnlyDictionary<string, object> Named)
{
    /// <summary>
    /// Set only through an initializer, never by the constructor; the marker builtins in Register
    /// leave it null.
    /// </summary>
    public ScreenState? Scope { get; init; }

    /// <summary>
    /// Returns null for an index past the end instead of throwing, so optional positional arguments
    /// can be read without a count check.
    /// </summary>
    public object? Arg(int i) => i < Args.Count ? Args[i] : null;

    /// <summary>
    /// Uses the fallback when the index is out of range or the argument is null; otherwise renders
    /// the argument through Values.Display.
    /// </summary>
    public string Text(int i, string fallback = "") => i < Args.Count && Args[i] is not null ? Values.Display(Args[i]) : fallback;

    /// <summary>
    /// The keyword wins over the position: Opt("page", 1) returns Named["page"] if present, else
    /// Args[1], else null.
    /// </summary>
    public object? Opt(string name, int index) => Named.TryGetValue(name, out var v) ? v : Arg(index);

    /// <summary>
    /// Only the positional arguments appear in the text; keyword arguments are left out.
    /// </summary>
    public override string ToString() =>
        Kind + "(" + string.Join(", ", Args.Select(Values.Display)) + ")";
}

// A reference to a top-level function, created by the `function` builtin.
public sealed record FunctionRef(string Name);

// A frame image: which image it draws, its border sizes, and whether the image repeats.
public sealed record ImageFrame(ImageValue Image, double Left, double Top, double Right, double Bottom, bool Tile) : ImageValue;

// The screen-language actions Ren'Py provides on top of CVNEngine's. None of it needs the visual
// scene (showing/hiding screens, queueing imagemap events, ...), so these run at the data level.
public static class ScreenActions
{
    public static void Register(PluginRegistry r)
    {
        // Set before any AddFunction call, so every function below is added while the owner is
        // "engine".
        r.CurrentOwner = "engine";

        // Marker actions (evaluated for their kind, then handled by the screen).
        foreach (var kind in RuntimeKinds.Concat(PlayerKinds).Concat(ValueKinds))
        {
            // Underscore names (_choose, _confirm_yes, _confirm_no) get no builtin here.
            if (kind.StartsWith('_')) continue;
            var name = kind;
            // At call time the arguments are copied into a new list and a new dictionary, so the
            // action does not hold the caller's collections.
            r.AddFunction(name, (_, args, named) => new ScreenAction(name, args.ToList(),
                new Dictionary<string, object>(named)));
        }

        // If(cond, then, else)
        r.AddFunction("If", (_, a, _) =>
            Values.Truthy(a.Count > 0 ? a[0] : null) ? (a.Count > 1 ? a[1] : null) : (a.Count > 2 ? a[2] : null));

        // Missing sides are filled from earlier ones: top and right default to left, and bottom
        // defaults to top. Frame("box.png", 10) gives 10 on every side, and Frame("box.png", 10,
        // 4) gives left 10, top 4, right 10, bottom 4.
        r.AddFunction("Frame", (_, a, n) =>
        {
            // An ImageValue is used as is and a string becomes an ImageFile; any other value, or
            // no argument, gives ImageNull.
            ImageValue image = a.Count > 0 ? a[0] switch { ImageValue i => i, string s => new ImageFile(s), _ => new ImageNull() } : new ImageNull();
            // Tries the keyword first, then the positional argument at i, then the fallback; a
            // value that is not a number is skipped.
            double Side(int i, string name, double fallback) =>
                n.TryGetValue(name, out var v) && Values.TryNumber(v, out var d) ? d : (a.Count > i && Values.TryNumber(a[i], out var d2) ? d2 : fallback);
            var left = Side(1, "left", 0);
            var top = Side(2, "top", left);
            var right = Side(3, "right", left);
            var bottom = Side(4, "bottom", top);
            return new ImageFrame(image, left, top, right, bottom,
                n.TryGetValue("tile", out var tile) && Values.Truthy(tile));
        });

        r.AddFunction("range", (_, a, _) =>
        {
            int start = 0, stop, step = 1;
            // One argument is the stop, with start 0; otherwise the arguments are start, stop and
            // an optional step.
            if (a.Count == 1) stop = PluginArgs.Int(a, 0);
            else { start = PluginArgs.Int(a, 0); stop = PluginArgs.Int(a, 1); step = PluginArgs.Int(a, 2, 1); }
            if (step == 0) throw new Exception("range() step can't be 0");
            var list = new List<object?>();
            // The loop counts down when step is negative, and the values are stored as doubles:
            // range(5, 0, -2) yields 5, 3, 1.
            for (int i = start; step > 0 ? i < stop : i > stop; i += step)
            {
                list.Add((double)i);
                // Stops after 100001 items, because each item is added before the count is
                // checked.
                if (list.Count > 100000) break;
            }
            return list;
        });

        // Only a List<object?> is enumerated, and anything else gives an empty list; each item
        // becomes a pair of a double index and the value.
        r.AddFunction("enumerate", (_, a, _) =>
            a.Count > 0 && a[0] is List<object?> list
                ? list.Select((x, i) => (object?)new List<object?> { (double)i, x }).ToList()
                : new List<object?>());

        // == file actions / values ==
        r.AddFunction("FileLoadable", (_, a, n) => FileSlots.Loadable(Slot(a, n, 1)));
        r.AddFunction("FileTime", (_, a, n) =>
        {
            var info = FileSlots.Info(Slot(a, n, 3));
            // An empty slot returns the empty argument (keyword or position 2) as text, or an
            // empty string; here the page comes from position 3.
            if (info is null) return Named(n, "empty", a, 2) is { } empty ? Values.Display(empty) : "";
            var format = Named(n, "format", a, 1) as string ?? "%A, %B %d %Y, %H:%M";
            return FileSlots.Strftime(info.SavedAt, format);
        });
        r.AddFunction("FileSaveName", (_, a, n) =>
        {
            // The page is read from position 2, and the empty fallback from position 1.
            var info = FileSlots.Info(Slot(a, n, 2));
            return info?.Preview ?? (Named(n, "empty", a, 1) is { } empty ? Values.Display(empty) : "");
        });
        r.AddFunction("FileScreenshot", (_, a, n) =>
        {
            var slot = Slot(a, n, 2);
            // The empty fallback is returned as given, without conversion to text or image, and
            // ImageNull is used only when no fallback is given.
            return FileSlots.Loadable(slot) ? new SaveThumbImage(slot) : Named(n, "empty", a, 1) ?? new ImageNull();
        });
        r.AddFunction("FileCurrentPage", (_, _, _) => FileSlots.Page);
        // The auto and quick pages show a short label ("a" and "q" unless one is passed); any
        // other page shows its own name.
        r.AddFunction("FilePageName", (_, a, n) => FileSlots.Page switch
        {
            "auto" => Named(n, "auto", a, 0) is { } auto ? Values.Display(auto) : "a",
            "quick" => Named(n, "quick", a, 1) is { } quick ? Values.Display(quick) : "q",
            _ => FileSlots.Page,
        });
        // On numbered pages the slot number continues across pages: page 3 with 6 slots per page
        // and slot 2 gives 14. On the auto or quick page the result is the prefix plus the slot,
        // such as "a2". A page name that is not an integer counts as page 1.
        r.AddFunction("FileSlotName", (_, a, _) =>
        {
            var slot = PluginArgs.Int(a, 0, 1);
            var per = PluginArgs.Int(a, 1, 6);
            var prefix = FileSlots.Page switch { "auto" => "a", "quick" => "q", _ => "" };
            var page = int.TryParse(FileSlots.Page, out var n2) ? n2 : 1;
            return prefix == "" ? ((page - 1) * per + slot).ToString() : prefix + slot;
        });
        r.AddFunction("GetTooltip", (ctx, _, _) => Game.Runtime.Tooltip);
        r.AddFunction("inventory_items", (ctx, _, _) =>
        {
            var result = new List<object?>();
            foreach (var (id, cnt) in ctx.State.Inventory)
            {
                // Entries with a count of zero or less are skipped.
                if (cnt <= 0) continue;
                var def = ctx.Database.Items.TryGetValue(id, out var d) ? d : null;
                // An item missing from the database gets a map whose id and name are both the raw
                // id. In either case count (as a double) and icon (null when there is no
                // definition) are then written over the map.
                var map = def != null ? ctx.Database.ItemAsValue(def) : new Dictionary<string, object?> { ["id"] = id, ["name"] = id };
                map["count"] = (double)cnt; map["icon"] = def?.Icon;
                result.Add(map);
            }
            return result;
        });
    }

    // A keyword argument or a positional one.
    internal static object? Named(IReadOnlyDictionary<string, object> n, string name, IReadOnlyList<object> a, int i) =>
        n.TryGetValue(name, out var v) ? v : (i < a.Count ? a[i] : null);

    /// <summary>
    /// The slot name defaults to "1" when neither the name keyword nor position 0 is given;
    /// pageIndex lets each caller read the page from its own position.
    /// </summary>
    internal static string Slot(IReadOnlyList<object> a, IReadOnlyDictionary<string, object> n, int pageIndex) =>
        FileSlots.Slot(Named(n, "name", a, 0) ?? "1", Named(n, "page", a, pageIndex));

    /// <summary>
    /// Together with PlayerKinds and ValueKinds, this set decides which names Register turns into
    /// ScreenAction builtins.
    /// </summary>
    public static readonly HashSet<string> RuntimeKinds = new()
    {
        "Jump", "Call", "Return", "Show", "ShowTransient", "Hide", "ToggleScreen", "SetVariable", "ToggleVariable",
        "SetScreenVariable", "ToggleScreenVariable", "SetLocalVariable", "ToggleLocalVariable", "SetDict",
        "ToggleDict", "AddToSet", "RemoveFromSet", "Notify", "Play", "Queue", "Stop", "Function", "NullAction",
        "Give", "Take", "_choose", "SetField",
    };

    public static readonly HashSet<string> PlayerKinds = new()
    {
        "ShowMenu", "MainMenu", "Quit", "Rollback", "RollForward", "Skip", "Preference", "QuickSave", "QuickLoad",
        "FileSave", "FileLoad", "FileDelete", "FileAction", "FilePage", "FilePageNext", "FilePagePrevious",
        "FileTakeScreenshot", "HideInterface", "Start", "OpenURL", "Help", "With", "Scroll", "Confirm",
        "_confirm_yes", "_confirm_no", "Language",
    };

    public static readonly HashSet<string> ValueKinds = new()
    {
        "VariableValue", "ScreenVariableValue", "LocalVariableValue", "StaticValue", "DictValue",
        "VariableInputValue", "ScreenVariableInputValue", "LocalVariableInputValue",
    };
}
