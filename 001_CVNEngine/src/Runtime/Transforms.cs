/*
 * Evaluates a chain of transform references into one set of TransformProps at a local time t.
 * Compute resets the per-call state (game state, event, seed, choice counter) and hands each
 * reference to RunRef. RunRef resolves the name, in order, to a user transform, a builtin, an
 * inline Transform call, or a TransformValue held in a constant or a variable. User transforms run
 * through RunBlock and RunStmt, which return the seconds a statement used, or -1 while it is still
 * blending, so sequences, repeats, parallel branches and choices can combine durations. SetProp
 * writes every property onto the shared props, deciding pixels versus fractions from the source
 * expression.
 */
using System.Reflection;
using CVNEngine.Script;

namespace CVNEngine.Runtime;

/// <summary>A transform name and its arguments, e.g. ease 1.0 topleft.</summary>
public sealed class TransformRef
{
    public string Name { get; set; } = "";
    public List<object?> Args { get; set; } = new();
    public Dictionary<string, object?> Named { get; set; } = new();
}

/// <summary>
/// Run a transform chain: for each link in order, its props blend in over its
/// duration. False means the chain is still running.
/// </summary>
public sealed class TransformRunner
{
    /// <summary>
    /// Sentinel from RunBlock and RunStmt meaning "not finished yet"; callers test for any negative
    /// result rather than this exact value.
    /// </summary>
    private const double Running = -1d;
    private readonly GameProgram _program;
    private readonly Evaluator _eval;
    private readonly IReadOnlyDictionary<string, object?> _constants;
    /// <summary>
    /// Both are reset by every Compute; each choice statement takes the next ordinal, so the same
    /// choices in the same order draw the same numbers on every frame.
    /// </summary>
    private int _seed;
    private int _choiceCounter;

    public TransformRunner(GameProgram program, Evaluator eval,
        IReadOnlyDictionary<string, object?> constants)
        => (_program, _eval, _constants) = (program, eval, constants);

    /// <summary>
    /// These hold the call context for nested RunRef/RunBlock calls and are replaced at the start
    /// of each Compute.
    /// </summary>
    private GameState _state = new();
    private string _event = "show";

    /// <summary>
    /// Blend the chain from <paramref name="start"/> (the first link blending
    /// out of it). Returns the result and whether every link has settled.
    /// </summary>
    public (TransformProps, bool Done) Compute(IEnumerable<TransformRef> chain, double t,
        GameState state, string evt = "show", int seed = 0, TransformProps? start = null)
    {
        _state = state; _event = evt; _seed = seed; _choiceCounter = 0;
        // The start props are cloned, so the caller's object is left alone; every link then writes
        // into the same p, so a later link overrides properties set by an earlier one.
        var p = start?.Clone() ?? new TransformProps();
        bool ok = true;
        foreach (var r in chain)
            if (RunRef(r.Name, r.Args, r.Named, p, t, new SourcePos("<transform>", 0)) < 0) ok = false;
        return (p, ok);
    }

    /// <summary>A transform value used as if it were a transform.</summary>
    public void Apply(TransformValue tv, TransformProps p)
    {
        // No source expression is passed, so ToPlace falls back to its number test: an xpos of 100
        // becomes pixels, while 0.5 or 1 stays a fraction.
        foreach (var (name, v) in tv.Props)
            SetProp(p, name, v, null, new SourcePos("<Transform>", 0));
    }

    private double RunRef(string name, IReadOnlyList<object?> args,
        IReadOnlyDictionary<string, object?> named, TransformProps p, double t, SourcePos pos)
    {
        if (_program.Transforms.TryGetValue(name, out var def))
        {
            var locals = new Dictionary<string, object?>();
            // Each parameter is bound from the positional argument first, then a named one, then
            // its default evaluated against the game state, and otherwise raises an error.
            for (int i = 0; i < def.Params.Count; i++)
            {
                var param = def.Params[i];
                if (i < args.Count) locals[param.Name] = args[i];
                else if (named.TryGetValue(param.Name, out var nv)) locals[param.Name] = nv;
                else if (param.Default != null) locals[param.Name] = _eval.Eval(param.Default, _state, def.Pos);
                else throw new ScriptRuntimeException(def.Pos, $"transform {def.Name} needs a value for '{param.Name}'");
            }
            // The locals hold only this transform's parameters, so the block sees its arguments
            // and the game state, not the caller's locals.
            return RunBlock(def.Block, p, t, locals);
        }
        if (Atl.Builtins.TryGetValue(name, out var bprops))
        {
            // reset first restores every field to its default, wiping what earlier links set, then
            // applies its own values.
            if (name == "reset") CopyInto(new TransformProps(), p);
            foreach (var (prop, num, absolute) in bprops)
                SetProp(p, prop, absolute ? new AbsoluteValue(num) : num, null, pos);
            // Builtins and inline Transform calls take no time and count as settled at once.
            return 0;
        }
        if (name == "Transform")
        {
            foreach (var (k, v) in named) SetProp(p, k, v, null, pos);
            return 0;
        }
        // A transform value held in a constant or a variable.
        if (_constants.TryGetValue(name, out var bound) && bound is TransformValue btv)
        { Apply(btv, p); return 0; }
        if (_state.Vars.TryGetValue(name, out var sv) && sv is TransformValue stv)
        { Apply(stv, p); return 0; }
        throw new ScriptRuntimeException(pos, $"unknown transform '{name}' (try left, center, right, or define it with `transform {name}:`)");
    }

    private static void CopyInto(TransformProps from, TransformProps to)
    {
        // Copies only public fields by reflection, so a member of TransformProps declared as a
        // property would be skipped by reset and by interpolation.
        foreach (var f in typeof(TransformProps).GetFields())
            f.SetValue(to, f.GetValue(from));
    }

    private double Num(Expr e, IReadOnlyDictionary<string, object?>? locals, SourcePos pos)
    {
        var v = _eval.Eval(e, _state, pos, locals);
        if (!Values.TryNumber(v, out var n)) throw new ScriptRuntimeException(pos, "expected a number but got " + Values.TypeName(v));
        return n;
    }

    /// <summary>Run a block; returns elapsed time or -1 when not finished.</summary>
    private double RunBlock(AtlBlock block, TransformProps p, double t,
        IReadOnlyDictionary<string, object?>? locals)
    {
        // A block with any `on` statement is event-driven: only its leading props and includes
        // plus one selected handler run.
        var onBlocks = block.Stmts.OfType<AtlOn>().ToList();
        if (onBlocks.Count > 0)
        {
            // "appear" falls back to "show"; "show", "replace" and "appear" fall back to "start".
            var selected = onBlocks.FirstOrDefault(x => x.Events.Contains(_event))
                           ?? (_event == "appear" ? onBlocks.FirstOrDefault(x => x.Events.Contains("show")) : null)
                           ?? (_event is "show" or "replace" or "appear"
                                ? onBlocks.FirstOrDefault(x => x.Events.Contains("start"))
                                : null);
            // set the up-front properties, then run the selected block
            foreach (var s in block.Stmts.Where(s => s is not AtlOn)
                                         .TakeWhile(s => s is AtlProps or AtlInclude))
                RunStmt(s, p, 0, locals);
            // The handler's elapsed time or running state becomes this block's result; with no
            // matching handler the block is settled at time 0.
            if (selected != null) return RunBlock(selected.Block, p, t, locals);
            return 0;
        }

        // elapsed is the sum of durations of finished statements; each statement gets t minus
        // elapsed as its own local time.
        double elapsed = 0;
        int repeatsDone = 0;
        while (true)
        {
            double start = elapsed;
            int choicesBefore = _choiceCounter;
            bool again = false;
            for (int i = 0; i < block.Stmts.Count; i++)
            {
                var s = block.Stmts[i];
                if (s is AtlRepeat rep)
                {
                    // repeatsDone counts passes that reached this repeat: with a count of 2, the
                    // first pass gives 1 and loops, the second gives 2 and continues past the
                    // repeat.
                    repeatsDone++;
                    double cycleLen = elapsed - start;
                    int? count = rep.Count == null ? null : (int)Num(rep.Count, locals, rep.Pos);
                    if (count != null && repeatsDone >= count.Value) continue;
                    // cycleLen is the time taken by this pass alone, since start is reset at the
                    // top of every pass.
                    if (cycleLen <= 0) return Running;   // a cycle that takes no time never finishes
                    // A pass that made a choice is not skipped: the next pass may pick a branch of
                    // another length, and each pass's choice keeps its ordinal only when every pass runs.
                    if (count == null && _choiceCounter == choicesBefore)
                    {
                        // Whole cycles are free: jump over them instead of
                        // looping, so an eternal transform can tick for days.
                        long skipped = (long)Math.Floor((t - elapsed) / cycleLen) - 1;
                        if (skipped > 0) { elapsed += skipped * cycleLen; repeatsDone += (int)skipped; }
                    }
                    again = true;
                    break;
                }
                // The statement sees time relative to its own start; a negative result stops the
                // block here, leaving p as that statement left it.
                double r = RunStmt(s, p, t - elapsed, locals);
                if (r < 0) return Running;
                elapsed += r;
            }
            // Without a repeat the block makes a single pass and reports the total time used.
            if (!again) break;
        }
        return elapsed;
    }

    private double RunStmt(AtlStmt s, TransformProps p, double t,
        IReadOnlyDictionary<string, object?>? locals)
    {
        switch (s)
        {
            case AtlProps pr:
                foreach (var prop in pr.Props)
                    SetProp(p, prop.Name, _eval.Eval(prop.Value, _state, pr.Pos, locals), prop.Value, pr.Pos);
                return 0;
            case AtlImage im:
                p.Child = Displayables.ToImage(_eval.Eval(im.Image, _state, im.Pos, locals));
                return 0;
            case AtlInterp ip:
            {
                // Negative durations are clamped to zero.
                double dur = Math.Max(0, Num(ip.Duration, locals, ip.Pos));
                // The end state starts as a copy of the current props, so properties not named
                // keep their value and the blend starts from whatever earlier statements left.
                var end = p.Clone();
                foreach (var prop in ip.Props)
                    SetProp(end, prop.Name, _eval.Eval(prop.Value, _state, ip.Pos, locals), prop.Value, ip.Pos);
                // Once local time reaches the duration the props snap to the end values and the
                // full duration is reported as used.
                if (t >= dur) { CopyInto(end, p); return dur; }
                // The zero-duration guard avoids dividing by zero; for a duration of 2 at t = 0.5
                // the warper receives 0.25.
                CopyInto(TransformProps.Lerp(p, end, Atl.Warp(ip.Warper, dur <= 0 ? 1 : t / dur)), p);
                return Running;
            }
            case AtlPause pa:
            {
                double dur = Math.Max(0, Num(pa.Duration, locals, pa.Pos));
                return t >= dur ? dur : Running;
            }
            case AtlBlockStmt nested:
                return RunBlock(nested.Block, p, t, locals);
            case AtlParallel par:
            {
                // Branches all write into the same p in order, so a later branch wins on a shared
                // property; the statement finishes only when every branch has, taking the longest
                // branch's time.
                double max = 0; bool alive = false;
                foreach (var b in par.Branches)
                {
                    var e = RunBlock(b, p, t, locals);
                    if (e < 0) alive = true; else max = Math.Max(max, e);
                }
                return alive ? Running : max;
            }
            case AtlChoice ch:
            {
                // The seed, the choice's line and its ordinal make the pick repeatable across
                // frames; HashCode.Combine is seeded per process, so the picks hold within one
                // run.
                var rng = new Random(HashCode.Combine(_seed, ch.Pos.Line, _choiceCounter++));
                // With weights 1 and 3 the total is 4; a pick of 2.5 passes the first (2.5 ≥ 1,
                // leaving 1.5) and lands in the second because 1.5 < 3.
                double total = ch.Options.Sum(o => o.Item1);
                double pick = rng.NextDouble() * total;
                foreach (var (w, b) in ch.Options)
                    if (pick < w) return RunBlock(b, p, t, locals);
                    else pick -= w;
                // Reached only if every comparison fails, so the last option is the fallback.
                return RunBlock(ch.Options[ch.Options.Count - 1].Item2, p, t, locals);
            }
            case AtlInclude inc:
            {
                var args = inc.Args.Select(a => _eval.Eval(a, _state, inc.Pos, locals)).ToList();
                var named = inc.Named.ToDictionary(kv => kv.Key, kv => _eval.Eval(kv.Value, _state, inc.Pos, locals));
                // A parameter holding a TransformValue takes precedence over any transform of the
                // same name.
                if (locals != null && locals.TryGetValue(inc.Name, out var bound) && bound is TransformValue rtv)
                { Apply(rtv, p); return 0; }
                return RunRef(inc.Name, args, named, p, t, inc.Pos);
            }
            case AtlOn:
                return 0;   // only the selected block runs
            default:
                throw new ScriptRuntimeException(s.Pos, "can't run " + s.GetType().Name + " in a transform");
        }
    }

    // --- props ---

    private static Place ToPlace(object? v, Expr source, SourcePos pos, string prop)
    {
        if (v is AbsoluteValue av) return new Place(av.Value, true);
        if (!Values.TryNumber(v, out var d)) throw new ScriptRuntimeException(pos, prop + " needs a number but got " + Values.TypeName(v));
        // An integer literal means pixels.
        bool abs = source is LiteralExpr lit ? lit.IsInt : d == Math.Floor(d) && Math.Abs(d) > 1;
        // A negated literal is judged by its operand, so -100 is pixels and -0.5 a fraction.
        if (source is UnaryExpr { Op: "-" } un && un.Operand is LiteralExpr ln) abs = ln.IsInt;
        return new Place(d, abs);
    }

    private static (object A, object B, Expr? SA, Expr? SB) Pair(object? v, Expr e, SourcePos pos, string prop)
    {
        // Source sub-expressions exist only when the value came from a list literal; otherwise
        // they are null and ToPlace uses its number test.
        if (v is not List<object?> l || l.Count != 2)
            throw new ScriptRuntimeException(pos, prop + " needs two values, like " + prop + " (0.5, 1.0)");
        var li = e as ListExpr;
        return (l[0]!, l[1]!, li?.Items[0], li?.Items[1]);
    }

    private static double D(object? v, SourcePos pos, string prop)
    {
        if (v is AbsoluteValue av) return av.Value;
        if (!Values.TryNumber(v, out var d)) throw new ScriptRuntimeException(pos, prop + " needs a number but got " + Values.TypeName(v));
        return d;
    }

    /// <summary>Set one property by name.</summary>
    public static void SetProp(TransformProps p, string name, object? v, Expr? e, SourcePos pos)
    {
        switch (name)
        {
            case "xpos": p.XPos = ToPlace(v, e!, pos, name); break;
            case "ypos": p.YPos = ToPlace(v, e!, pos, name); break;
            case "xanchor": p.XAnchor = ToPlace(v, e!, pos, name); break;
            case "yanchor": p.YAnchor = ToPlace(v, e!, pos, name); break;
            case "pos":
            { var (a, b, sa, sb) = Pair(v, e!, pos, name); p.XPos = ToPlace(a, sa!, pos, name); p.YPos = ToPlace(b, sb!, pos, name); break; }
            case "anchor":
            { var (a, b, sa, sb) = Pair(v, e!, pos, name); p.XAnchor = ToPlace(a, sa!, pos, name); p.YAnchor = ToPlace(b, sb!, pos, name); break; }
            // The align forms set position and anchor to the same fraction, so 1.0 puts the
            // image's right edge at the right edge; an absolute value is still stored as a
            // fraction here.
            case "xalign": { var d = D(v, pos, name); p.XPos = new Place(d, false); p.XAnchor = new Place(d, false); break; }
            case "yalign": { var d = D(v, pos, name); p.YPos = new Place(d, false); p.YAnchor = new Place(d, false); break; }
            case "align":
            { var (a, b, _, _) = Pair(v, e!, pos, name);
              SetProp(p, "xalign", a, null, pos); SetProp(p, "yalign", b, null, pos); break; }
            // The center forms place the given position and pin the anchor to the middle.
            case "xcenter": p.XPos = ToPlace(v, e!, pos, name); p.XAnchor = new Place(0.5, false); break;
            case "ycenter": p.YPos = ToPlace(v, e!, pos, name); p.YAnchor = new Place(0.5, false); break;
            case "center":
            { var (a, b, sa, sb) = Pair(v, e!, pos, name);
              SetProp(p, "xcenter", a, sa, pos); SetProp(p, "ycenter", b, sb, pos); break; }
            case "xoffset": p.XOffset = D(v, pos, name); break;
            case "yoffset": p.YOffset = D(v, pos, name); break;
            case "offset":
            { var (a, b, _, _) = Pair(v, e!, pos, name);
              p.XOffset = D(a, pos, name); p.YOffset = D(b, pos, name); break; }
            case "zoom": p.Zoom = D(v, pos, name); break;
            case "xzoom": p.XZoom = D(v, pos, name); break;
            case "yzoom": p.YZoom = D(v, pos, name); break;
            // Alpha is clamped to the range 0 to 1.
            case "alpha": p.Alpha = Math.Clamp(D(v, pos, name), 0, 1); break;
            // A null value resets rotation and blur to 0 and leaves the sizes unset.
            case "rotate": p.Rotate = v == null ? 0 : D(v, pos, name); break;
            case "blur": p.Blur = v == null ? 0 : D(v, pos, name); break;
            case "xsize": p.XSize = v == null ? null : D(v, pos, name); break;
            case "ysize": p.YSize = v == null ? null : D(v, pos, name); break;
            case "xysize":
            { var (a, b, _, _) = Pair(v, e!, pos, name); p.XSize = D(a, pos, name); p.YSize = D(b, pos, name); break; }
            case "crop":
                if (v == null) { p.Crop = null; break; }
                if (v is not List<object?> cl || cl.Count != 4)
                    throw new ScriptRuntimeException(pos, "crop needs four values: (x, y, width, height)");
                p.Crop = cl.Select(x => D(x, pos, name)).ToArray();
                // (0.0, 0.5, 1.0, 0.5) is 0% to 50% of the image; (0, 0, 210, 280) is pixels
                p.CropRel = (e is not ListExpr le || le.Items.All(x => x is LiteralExpr { IsInt: false }))
                    && p.Crop.All(x => x <= 1);
                break;
            case "additive": p.Additive = Values.Truthy(v); break;
            // accepted but not used by this engine
            case "nearest" or "around" or "subpixel" or "transform_anchor"
                or "rotate_pad" or "matrixcolor":
                break;
            default:
                // Any other name is an error, so a misspelt property fails when the statement
                // runs.
                throw new ScriptRuntimeException(pos, "unknown transform property '" + name + "'");
        }
    }
}
