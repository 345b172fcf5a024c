/*
 * Compiles script text by hand and runs it on a VnRuntime, then checks what comes back. Most tests
 * build their runtime through the Runtime helper, which fails at once on a compile error and
 * registers the built-in functions on a fresh registry. They then read the events, errors or
 * transform values the runtime produces. The compile test calls Compiler directly, so that it can
 * look at errors spread over two files.
 */
using CVNEngine.Data;
using CVNEngine.Plugins;
using CVNEngine.Runtime;
using CVNEngine.Script;

namespace CVNEngine.Tests;

/// <summary>
/// The engine joined by hand, without a game folder: Compiler, then VnRuntime with the built-in
/// functions. In the "Translation" collection: every runtime sets Translation.Program.
/// </summary>
[Collection("Translation")]
public sealed class EngineTests
{
    /// <summary>
    /// Compiles the source as a single file named "s.vns", so every runtime position reads
    /// "s.vns:N". A failed compile shows its joined messages. An empty Database is used unless the
    /// test passes one.
    /// </summary>
    private static VnRuntime Runtime(string source, Database? db = null)
    {
        var compiled = Compiler.Compile([("s.vns", source)]);
        Assert.True(compiled.Ok, string.Join("\n", compiled.Errors.Select(e => e.Message)));
        var registry = new PluginRegistry();
        BuiltinFunctions.Register(registry);
        return new VnRuntime(compiled.Program, db ?? new Database(), registry);
    }

    [Fact]
    public void Expressions_OfEachKindEvaluate()
    {
        var rt = Runtime("""
            default a = 1 + 2 * 3 - -1
            default b = (1 + 2) * 3 % 4
            default c = 0 or "x"
            default d = "y" and 0
            default e = [1, 2, 3][-1]
            default f = "big" if a > 5 else "small"
            default g = not a == 8
            default h = "in" in "inside" and len([a, b]) / 4
            label start:
                "[a] [b] [c] [d] [e] [f] [g] [h]"
            """);

        // Traced: a is 1+6-(-1) = 8 and b is 9 % 4 = 1. c is "x" because `or` returns its second
        // operand after the falsy 0, and d is 0 because `and` does the same after the truthy "y".
        // e is the last item, 3, and f is "big" since 8 > 5. g is False, so `not` applies to the
        // whole comparison. h is len([8, 1]) / 4 = 0.5, so `/` keeps the fraction.
        Assert.Equal("8 1 x 0 3 big False 0.5", ((SayEvent)rt.Start()).Text);
    }

    [Fact]
    public void RuntimeErrors_CarryTheirScriptPosition()
    {
        var db = new Database();
        db.LoadFile("items", "data/items.yaml", "apple: {price: 2}");
        var rt = Runtime("""
            label start:
                "one"
                $ x = item("apple")["colour"]
            label unknown:
                $ y = nope(1)
            label outside:
                $ z = [1, 2][-3]
            """, db);
        // Start stops at the say line "one", so the failing item lookup only runs on Continue.
        rt.Start();

        var missingKey = Assert.Throws<ScriptRuntimeException>(() => rt.Continue());
        var unknownFunction = Assert.Throws<ScriptRuntimeException>(() => rt.Start("unknown"));
        var outside = Assert.Throws<ScriptRuntimeException>(() => rt.Start("outside"));

        // The message begins with its position; slicing from 8 skips the eight characters of
        // "s.vns:N " and leaves only the text.
        Assert.Equal(("s.vns:3", "no key 'colour'"), (missingKey.Pos.ToString(), missingKey.Message[8..]));
        Assert.Equal(("s.vns:5", "unknown function 'nope'"), (unknownFunction.Pos.ToString(), unknownFunction.Message[8..]));
        // A two-item list takes the indices -1 and -2, so -3 fails; here only the position is
        // compared.
        Assert.Equal(new SourcePos("s.vns", 7), outside.Pos);
    }

    [Fact]
    public void AnEndlessRepeat_KeepsEachPassItsOwnChoice_AsTimeGoesOn()
    {
        var rt = Runtime("""
            transform wander:
                xoffset 0
                choice:
                    linear 1.0 xoffset 100
                choice:
                    linear 3.0 xoffset 100
                repeat
            image kid = Solid("#fff")
            label start:
                show kid at wander
                "Hi."
            """);
        rt.Start();
        // The script shows one sprite. Its Stamp is then set by hand, so each pass of the loop
        // below seeds the choices differently.
        var kid = rt.State.Scene.Sprites.Single();

        // Within a pass the offset climbs at most 100 a second; only a pass that reached 100 gives
        // way to the next, which starts again from 0. Each show's stamp seeds its own choices.
        for (kid.Stamp = 1; kid.Stamp <= 8; kid.Stamp++)
        {
            double before = 0;
            // A step of 0.05 s at 100 per second allows at most 5 per step, which is where the 5 +
            // 1e-6 bound comes from. A fall is allowed only from at least 95 down to at most 5,
            // which is one pass ending and the next starting.
            for (double t = 0.05; t < 30; t += 0.05)
            {
                double x = rt.ComputeTransform(kid, t).Props.XOffset;
                Assert.True(x >= before ? x - before <= 5 + 1e-6 : before >= 95 - 1e-6 && x <= 5 + 1e-6,
                    $"{before} then {x} at {t:0.00}");
                before = x;
            }
        }
    }

    [Fact]
    public void Compile_ReportsAMistakeWithItsFileAndLine_AndStillCompilesTheOtherFiles()
    {
        var result = Compiler.Compile([
            ("scripts/a.vns", "label start:\n    \"Hi.\"\n"),
            ("scripts/b.vns", "label other:\n\n    show\n"),
        ]);

        var error = Assert.Single(result.Errors);
        Assert.Equal(("scripts/b.vns", 3), (error.File, error.Line));
        Assert.False(result.Ok);
        // The labels from a.vns are still present even though Ok is false.
        Assert.Contains("start", result.Program.Labels.Keys);
    }
}
