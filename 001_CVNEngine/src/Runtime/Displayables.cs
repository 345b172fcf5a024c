/*
 * Builds the image values and transition descriptions that scripts create by calling functions the
 * engine registers. BuiltinTransitions returns a fresh table of named transitions on each call,
 * and CropMove looks modes up in it. Register installs every script function under the "engine"
 * owner and then restores the previous owner. Each handler reads positional arguments and named
 * ones through the N and S helpers, which fall back to defaults when a value is absent or
 * TryNumber rejects it. ToImage lets Composite and Transform accept either an image or a string.
 */
using System.Text.Json;
using CVNEngine.Plugins;

namespace CVNEngine.Runtime;

/// <summary>
/// Kind picks the effect, and the optional properties matter only to some kinds; being a record, it
/// lets CropMove copy a builtin with a new duration through `with`.
/// </summary>
public sealed record TransitionSpec(string Kind, double Duration)
{
    /// <summary>
    /// Out, Hold and In are phase lengths, and Fade sets Duration to their sum.
    /// </summary>
    public double Out { get; init; }
    public double Hold { get; init; }
    public double In { get; init; }
    public string Color { get; init; } = "#000000";
    public string? Direction { get; init; }
    public ImageValue? Mask { get; init; }
    public double Ramp { get; init; } = 8.0;
    public bool Reverse { get; init; }
    public int Steps { get; init; } = 5;
    public string Warper { get; init; } = "linear";
    public string? Enter { get; init; }
    public string? Leave { get; init; }
}

public static class Displayables
{
    public static Dictionary<string, TransitionSpec> BuiltinTransitions()
    {
        // A key and its Kind can differ, so "ease" is a "move" that differs only in Warper.
        var t = new Dictionary<string, TransitionSpec>
        {
            ["fade"] = new TransitionSpec("fade", 1.0)
                { Out = 0.5, Hold = 0.0, In = 0.5 },
            ["dissolve"] = new TransitionSpec("dissolve", 0.5),
            ["pixellate"] = new TransitionSpec("pixellate", 1.0) { Steps = 5 },
            ["move"] = new TransitionSpec("move", 0.5),
            ["ease"] = new TransitionSpec("move", 0.5) { Warper = "ease" },
            ["zoomin"] = new TransitionSpec("zoom", 0.5) { Direction = "in" },
            ["zoomout"] = new TransitionSpec("zoom", 0.5) { Direction = "out" },
            ["zoominout"] = new TransitionSpec("zoom", 0.5) { Direction = "inout" },
            ["vpunch"] = new TransitionSpec("punch", 0.25) { Direction = "v" },
            ["hpunch"] = new TransitionSpec("punch", 0.25) { Direction = "h" },
            ["blinds"] = new TransitionSpec("blinds", 1.0),
            ["squares"] = new TransitionSpec("squares", 1.0),
            ["irisin"] = new TransitionSpec("iris", 1.0) { Direction = "in" },
            ["irisout"] = new TransitionSpec("iris", 1.0) { Direction = "out" },
        };
        // Each direction adds four keys, such as "wipeleft" with Kind "wipe" and Direction "left",
        // which gives sixteen keys in all.
        foreach (var d in new[] { "left", "right", "up", "down" })
        {
            t["wipe" + d] = new TransitionSpec("wipe", 1.0) { Direction = d };
            t["slide" + d] = new TransitionSpec("slide", 1.0) { Direction = d };
            t["slideaway" + d] = new TransitionSpec("slideaway", 1.0) { Direction = d };
            t["push" + d] = new TransitionSpec("push", 1.0) { Direction = d };
        }
        // These edges use top and bottom rather than up and down, so "easeoutbottom" is a 0.5
        // second move with Leave "bottom" and Warper "ease".
        foreach (var e in new[] { "left", "right", "top", "bottom" })
        {
            t["movein" + e] = new TransitionSpec("move", 0.5) { Enter = e };
            t["moveout" + e] = new TransitionSpec("move", 0.5) { Leave = e };
            t["easein" + e] = new TransitionSpec("move", 0.5) { Enter = e, Warper = "ease" };
            t["easeout" + e] = new TransitionSpec("move", 0.5) { Leave = e, Warper = "ease" };
        }
        return t;
    }

    /// <summary>
    /// An index past the end, or a value that TryNumber rejects, yields the fallback, so N(a, 2, o)
    /// with two arguments returns o.
    /// </summary>
    static double N(IReadOnlyList<object?> a, int i, double fallback) =>
        i < a.Count && Values.TryNumber(a[i]!, out var n) ? n : fallback;

    static double N(IReadOnlyDictionary<string, object?> named, string key, double fallback) =>
        named.TryGetValue(key, out var v) && Values.TryNumber(v!, out var n) ? n : fallback;

    /// <summary>
    /// Returns null both when the key is missing and when its value is not a string.
    /// </summary>
    static string? S(IReadOnlyDictionary<string, object?> named, string key) =>
        named.TryGetValue(key, out var v) ? v as string : null;

    /// <summary>
    /// A string can name any image the engine knows already, or be a filename
    /// that stands on its own.
    /// </summary>
    public static ImageValue ToImage(object? v) => v switch
    {
        ImageValue i => i,
        string s when s.Contains('.') || s.Contains('/') => new ImageFile(s),
        string s => new ImageRef(s),
        _ => throw new ArgumentException("expected an image but got " + Values.TypeName(v)),
    };

    public static void Register(PluginRegistry r)
    {
        // Saving the owner lets these functions count as the engine's, and the caller's owner
        // comes back at the end of this method.
        var prev = r.CurrentOwner;
        r.CurrentOwner = "engine";

        r.AddFunction("Solid", (c, a, n) =>
        {
            // A first argument that is not a string also falls back to "#000".
            var color = a.Count > 0 ? a[0] as string ?? "#000" : "#000";
            // A size stays null unless it is named, and a named value that is not a number becomes
            // 0.
            double? x = n.ContainsKey("xsize") ? N(n, "xsize", 0) : null;
            double? y = n.ContainsKey("ysize") ? N(n, "ysize", 0) : null;
            return new ImageSolid(color, x, y);
        });

        r.AddFunction("Null", (c, a, n) =>
            new ImageNull(N(n, "width", 0), N(n, "height", 0)));

        r.AddFunction("Text", (c, a, n) =>
            new ImageText(a.Count > 0 ? Values.Display(a[0]) : "",
                N(n, "size", 32), S(n, "color"), S(n, "font")));

        // Both Composite and LiveComposite share this handler.
        FunctionHandler composite = (c, a, n) =>
        {
            if (a.Count < 1 || a[0] is not List<object?> size || size.Count != 2)
                throw new ArgumentException(
                    "Composite needs a size first, like Composite((400, 600), (0, 0), "
                    + "\"body.png\")");
            var parts = new List<(double, double, ImageValue)>();
            // The remaining arguments pair a position with an image, and an odd one left at the
            // end is ignored, so size, position, image, position gives one part.
            for (int i = 1; i + 1 < a.Count; i += 2)
            {
                if (a[i] is not List<object?> pos || pos.Count != 2)
                    throw new ArgumentException("each part needs a position like (0, 0)");
                parts.Add((N(pos, 0, 0), N(pos, 1, 0), ToImage(a[i + 1])));
            }
            return new ImageComposite(N(size, 0, 0), N(size, 1, 0), parts);
        };
        r.AddFunction("Composite", composite);
        r.AddFunction("LiveComposite", composite);

        r.AddFunction("Transform", (c, a, n) =>
        {
            // Every named argument except child becomes a transform property.
            var td = new TransformValue(n.Where(kv => kv.Key != "child")
                .ToDictionary(kv => kv.Key, kv => kv.Value));
            var child = a.Count > 0 ? a[0] : n.GetValueOrDefault("child");
            // Without a child, the bare transform is returned instead of an image.
            return child is null ? (object)td : new ImageTransformed(ToImage(child), td);
        });

        // === Transitions and other changes ===

        r.AddFunction("Dissolve", (c, a, n) =>
            new TransitionSpec("dissolve", N(a, 0, N(n, "time", 0.5))));

        r.AddFunction("Fade", (c, a, n) =>
        {
            // Fade(1) gives Out 1, Hold 0 and In 1, because In defaults to Out, for a Duration of
            // 2.
            double o = N(a, 0, 0.5), h = N(a, 1, 0), i = N(a, 2, o);
            return new TransitionSpec("fade", o + h + i)
            {
                Out = o, Hold = h, In = i,
                Color = S(n, "color") ?? "#000000",
            };
        });

        // The cast truncates the step count, so 3.7 becomes 3.
        r.AddFunction("Pixellate", (c, a, n) =>
            new TransitionSpec("pixellate", N(a, 0, 1.0)) { Steps = (int)N(a, 1, 5.0) });

        r.AddFunction("ImageDissolve", (c, a, n) =>
            new TransitionSpec("imagedissolve", N(a, 1, N(n, "time", 1.0)))
            {
                // The mask is required, the time is the second positional argument, and a named
                // ramp wins over a positional one.
                Mask = a.Count > 0
                    ? ToImage(a[0])
                    : throw new ArgumentException("ImageDissolve needs a mask image"),
                Ramp = N(n, "ramp", N(a, 2, 8.0)),
                Reverse = n.TryGetValue("reverse", out var rv) && Values.Truthy(rv),
            });

        r.AddFunction("AlphaDissolve", (c, a, n) =>
        {
            // This gives a plain dissolve, timed by the second positional argument or by the named
            // delay.
            return new TransitionSpec("dissolve", N(a, 1, N(n, "delay", 0.5)));
        });

        r.AddFunction("MoveTransition", (c, a, n) =>
            new TransitionSpec("move", N(a, 0, 0.5))
            {
                Warper = S(n, "time_warp") ?? "linear",
                Enter = S(n, "enter"), Leave = S(n, "leave"),
            });

        // The mode can come by position or as a name, which is how scripts
        // write it.
        r.AddFunction("CropMove", (c, a, n) =>
        {
            // With two or more positional arguments the second one wins, and if it is not a string
            // the mode becomes "slideright" even when a named mode is given.
            string mode = a.Count > 1 ? a[1] as string ?? "slideright"
                : S(n, "mode") ?? "slideright";
            double duration = N(a, 0, 1.0);
            var builtin = BuiltinTransitions();
            // A known prefix with no table entry, such as "irisfoo", becomes a right wipe, while
            // "slideaway" modes match the "slide" prefix and are found in the table.
            if (mode.StartsWith("wipe") || mode.StartsWith("slide") || mode.StartsWith("iris"))
                return builtin.TryGetValue(mode, out var found)
                    ? found with { Duration = duration }
                    : new TransitionSpec("wipe", duration) { Direction = "right" };
            if (mode.StartsWith("custom")) return new TransitionSpec("dissolve", duration);
            throw new ArgumentException("unknown CropMove mode '" + mode + "'");
        });

        r.AddFunction("PushMove", (c, a, n) =>
        {
            string mode = a.Count > 1 ? a[1] as string ?? "pushright"
                : S(n, "mode") ?? "pushright";
            // Direction is the mode with every "push" removed, so "pushup" gives "up", and a mode
            // without that prefix passes through unchanged.
            return new TransitionSpec("push", N(a, 0, 1.0))
                { Direction = mode.Replace("push", "") };
        });

        // With no arguments the pause lasts 0 seconds.
        r.AddFunction("Pause",
            (c, a, n) => new TransitionSpec("pause", N(a, 0, 0)));

        r.AddFunction("absolute",
            (c, a, n) => new AbsoluteValue(N(a, 0, 0.0)));

        r.CurrentOwner = prev;
    }
}

/// <summary>
/// The absolute function wraps a number in this type, and its default value is 0.
/// </summary>
public sealed record AbsoluteValue(double Value);
