/*
 * Registers every function a script expression can call into a PluginRegistry, after first letting
 * Displayables and ScreenActions add theirs. Each handler gets a context holding the game state
 * and database, the positional argument list and the named arguments, and returns a value. The
 * query functions read inventory counts and the bought, visited and clicked sets. The renpy.*
 * entries forward to Game for their effect and return null. Bad input is signalled by throwing,
 * which the evaluator reports as a script error at the call.
 */
using CVNEngine.Data;
using CVNEngine.Plugins;
using CVNEngine.Script;

namespace CVNEngine.Runtime;

/// <summary>
/// The functions a script's expressions can call — the ones that ship with the engine. Each
/// takes the evaluated arguments (positional and named) and returns a value.
/// </summary>
public static class BuiltinFunctions
{
    /// <summary>The built-in functions that deal with items.</summary>
    public static readonly string[] ItemFunctions = ["has", "count", "item", "bought"];

    /// <summary>
    /// Lets min and max take either several arguments or one list: min(3, 1) looks at both
    /// arguments, while min([3, 1]) looks at the list's items.
    /// </summary>
    private static IEnumerable<object?> Flat(IReadOnlyList<object?> a) =>
        a.Count == 1 && a[0] is List<object?> l ? l : a;

    public static void Register(PluginRegistry r)
    {
        Displayables.Register(r);

        ScreenActions.Register(r);

        // Set after the two Register calls, so every AddFunction below runs with the owner
        // "engine" whatever those calls left in it.
        r.CurrentOwner = "engine";

        // The required amount is the second argument, defaulting to 1 and never below 1, so
        // has("key", 0) still needs one key; with 2 coins, has("coin", 3) compares 2 >= 3 and
        // gives false.
        r.AddFunction("has", (ctx, a, _) => (double)ctx.Count(PluginArgs.Text(a, 0)) >= Math.Max(1, PluginArgs.Int(a, 1, 1)));

        r.AddFunction("count", (ctx, a, named) =>
        {
            // With a tag argument, count sums the quantities of every inventory entry whose item
            // definition lists that tag, compared as display text; entries with no definition in
            // the database are skipped.
            if (named.TryGetValue("tag", out var tag))
            {
                var want = Values.Display(tag);
                return (double)ctx.State.Inventory.Where(kv => ctx.Database.Items.TryGetValue(kv.Key, out var d) && d.Tags.Contains(want)).Sum(kv => kv.Value);
            }
            return (double)ctx.Count(PluginArgs.Text(a, 0));
        });

        // Reads the named variable through the context and reduces it to a truth value, so a
        // missing or zero value reads as false.
        r.AddFunction("flag", (ctx, a, _) => Values.Truthy(ctx.Get(PluginArgs.Text(a, 0))));

        r.AddFunction("item", (ctx, a, _) =>
        {
            var name = PluginArgs.Text(a, 0);
            // Unknown item names throw rather than returning null, which the evaluator reports as
            // a script error naming the call.
            if (!ctx.Database.Items.TryGetValue(name, out var def))
                throw new Exception("unknown item '" + name + "'");
            var o = ctx.Database.ItemAsValue(def);
            // The count key is filled from the player's inventory and replaces any count the
            // item's own value carried.
            o["count"] = (double)ctx.Count(name);
            return o;
        });

        r.AddFunction("bought", (ctx, a, _) => ctx.State.Bought.Contains(PluginArgs.Text(a, 0)));

        r.AddFunction("visited", (ctx, a,_) => ctx.State.Visited.Contains(PluginArgs.Text(a, 0)));

        r.AddFunction("clicked", (ctx, a,_) => ctx.State.Clicked.Contains(PluginArgs.Text(a, 0)));

        r.AddFunction("db", (ctx, a, _) =>
        {
            var key = PluginArgs.Text(a, 0);
            return ctx.Database.TryLookup(key, out var value)
                ? value : throw new Exception("nothing at '" + key + "' in the data files");
        });

        // Each result comes out as a double, because the 0.0 branch widens the whole expression;
        // values that are not text, list or dictionary, and a call with no argument, give 0.
        r.AddFunction("len", (_, a, _) => a.Count == 0 ? 0.0 : a[0] switch
        {
            string s => s.Length,
            List<object?> l => l.Count,
            Dictionary<string, object?> d => d.Count,
            _ => 0
        });

        r.AddFunction("str", (_, a, _) => PluginArgs.Text(a, 0));
        // Floors rather than truncates, so int(-1.5) gives -2, not -1.
        r.AddFunction("int", (_, a, _) => Math.Floor(PluginArgs.Number(a, 0)));
        r.AddFunction("float", (_, a, _) => PluginArgs.Number(a, 0));
        r.AddFunction("abs", (_, a, _) => Math.Abs(PluginArgs.Number(a, 0)));
        // Midpoints round to the even neighbour: round(2.5) gives 2 and round(3.5) gives 4; the
        // second argument is the number of decimal places.
        r.AddFunction("round", (_, a, _) => Math.Round(PluginArgs.Number(a, 0), PluginArgs.Int(a, 1), MidpointRounding.ToEven));

        // Anything that is not a number counts as 0, so max("a", -1) gives 0.
        r.AddFunction("min", (_, a, _) => Flat(a).Min(x => Values.TryNumber(x, out var n) ? n : 0));
        r.AddFunction("max", (_, a, _) => Flat(a).Max(x => Values.TryNumber(x, out var n) ? n : 0));

        r.AddFunction("renpy.random.random", (_, _, _) => Game.Random());
        r.AddFunction("renpy.random.randint", (_, a, _) => (double)Game.RandInt(PluginArgs.Int(a, 0), PluginArgs.Int(a, 1)));
        // Gives null unless the first argument is a list with at least one item.
        r.AddFunction("renpy.random.choice", (_, a, _) => a.Count > 0 && a[0] is List<object?> { Count: > 0 } l ? Game.Choice(l) : null);

        // _() / __() — Ren'Py's translation function.
        r.AddFunction("_", (_, a, _) => Translation.Str(PluginArgs.Text(a, 0)));
        r.AddFunction("__", (_, a, _) => Translation.Str(PluginArgs.Text(a, 0)));

        // SideImage() returns the name of the character picture on the side of the screen.
        r.AddFunction("SideImage", (ctx, _, _) => ctx.State.SideImage);

        // Always throws: as an expression it can't ask for input, and the message shows the
        // statement form that does.
        r.AddFunction("renpy.input", (_, _, _) => throw new InvalidOperationException("renpy.input works on a line of its own: $ name = renpy.input(\"What's your name?\")"));

        r.AddFunction("renpy.notify", (_, a, _) => { Game.Notify(PluginArgs.Text(a, 0)); return null; });
        r.AddFunction("renpy.jump", (_, a, _) => { Game.Jump(PluginArgs.Text(a, 0)); return null; });
        r.AddFunction("renpy.call", (_, a, _) => { Game.Call(PluginArgs.Text(a, 0)); return null; });

        r.AddFunction("renpy.show", (_, a, named) =>
        {
            // Only a list at_list is used, joined into one comma-separated text; anything else
            // leaves the position null.
            var at = named.TryGetValue("at_list", out var v) && v is List<object?> l ? string.Join(", ", l.Select(Values.Display)) : null;
            Game.Show(PluginArgs.Text(a, 0), at);
            return null;
        });
        r.AddFunction("renpy.hide", (_, a, _) => { Game.Hide(PluginArgs.Text(a, 0)); return null; });

        r.AddFunction("renpy.music.register_channel", (_, a, named) =>
        {
            // Mixer comes from the named argument, else the second positional, else "sfx"; looping
            // comes from the named argument, else a truthy third positional, else off.
            Game.Runtime.RegisterChannel(PluginArgs.Text(a, 0),
                named.TryGetValue("mixer", out var mx) ? Values.Display(mx) : PluginArgs.Text(a, 1, "sfx"),
                named.TryGetValue("loop", out var lp) ? Values.Truthy(lp) : a.Count > 2 && Values.Truthy(a[2]));
            return null;
        });
        r.AddFunction("renpy.music.set_volume", (_, a, named) =>
        {
            // Channel comes from the named argument, else the third positional, else "music";
            // delay from a numeric named argument, else the second positional; volume is the first
            // positional, defaulting to 1.
            var channel = named.TryGetValue("channel", out var ch) ? Values.Display(ch) : a.Count > 2 ? PluginArgs.Text(a, 2) : "music";
            var delay = named.TryGetValue("delay", out var d) && Values.TryNumber(d, out var dn) ? dn : PluginArgs.Number(a, 1);
            Game.Runtime.SetChannelVolume(channel, PluginArgs.Number(a, 0, 1), delay);
            return null;
        });
        r.AddFunction("renpy.music.play", (_, a, named) =>
        {
            Game.Play(named.TryGetValue("channel", out var ch) ? Values.Display(ch) : "music", PluginArgs.Text(a, 0));
            return null;
        });
        r.AddFunction("renpy.music.stop", (_, _, named) =>
        {
            // Channel defaults to "music" and the fadeout to 0 when it is missing or not a number.
            Game.Stop(named.TryGetValue("channel", out var ch) ? Values.Display(ch) : "music",
                named.TryGetValue("fadeout", out var fo) && Values.TryNumber(fo, out var fn) ? fn : 0);
            return null;
        });
        r.AddFunction("renpy.sound.play", (_, a, _) => { Game.Play("sound", PluginArgs.Text(a, 0)); return null; });
    }
}
