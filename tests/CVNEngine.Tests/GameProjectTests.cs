/*
 * Loads game projects with GameProject.Load and drives the runtimes they create. One test plays
 * the sample under samples/demo from start to end, giving each kind of stop the call that resumes
 * it, and checks the order of stops, the lines said and the final state. A theory builds a small
 * valid project, breaks one file, and checks the first error and the default size. The last test
 * saves at the first line and resumes it in a fresh runtime.
 */
using CVNEngine.Project;
using CVNEngine.Runtime;
using CVNEngine.Saves;
using CVNEngine.Script;

namespace CVNEngine.Tests;

/// <summary>
/// GameProject on small projects each test writes, and on the sample under samples/demo.
/// In the "Translation" collection: every runtime sets the process-wide Translation.Program.
/// </summary>
[Collection("Translation")]
public sealed class GameProjectTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance and so its own temporary folder, which Dispose deletes with
    /// everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cvn-project-").FullName;

    public void Dispose()
    {
        // The language is process-wide, so it is reset for the tests that follow in the
        // collection.
        Translation.Language = null;
        Directory.Delete(_root, true);
    }

    private static GameProject Sample()
    {
        // PlayerProcess.Root is the base the sample path is built from.
        var project = GameProject.Load(Path.Combine(PlayerProcess.Root, "samples", "demo"));
        Assert.True(project.Ok, string.Join("\n", project.Errors.Select(e => e.Message)));
        return project;
    }

    [Fact]
    public void TheSamplePlaysFromStartToEnd_AnsweringEachStop()
    {
        var project = Sample();
        var rt = project.CreateRuntime(null);
        var said = new List<string>();
        var stops = new List<string>();
        // Every event except EndEvent is recorded by type name and then answered. The switch's
        // result is the next event.
        RuntimeEvent ev = rt.Start(project.Config.Start);
        while (ev is not EndEvent)
        {
            stops.Add(ev.GetType().Name);
            ev = ev switch
            {
                SayEvent say => Said(say),
                InputEvent => rt.SubmitInput(" Ann "),
                // "I'm not sure.": the way that calls the crossroads screen
                MenuEvent menu => rt.Choose(menu.Choices[^1].Index),
                // the screen's first button: Return(True), to the market
                ScreenEvent => rt.RunAction(rt.BuildScreen(rt.State.Screens.Last()).Children[0].Children
                    .First(n => n.Kind == "button").Get("action"))!,
                ShopEvent => rt.ShopBuy("apple") ? rt.Continue() : throw new InvalidOperationException("can't afford"),
                // the park first, a side trip that comes back to the map; then home, the goal
                MapEvent map => rt.PickArea(rt.State.Visited.Contains("park") ? "home" : "park"),
                HotspotEvent => rt.ClickHotspot(),
                _ => rt.Continue(),
            };
            // Stops the test rather than looping forever if the answers never reach the end.
            Assert.True(stops.Count < 100, "the story doesn't end");
        }

        RuntimeEvent Said(SayEvent say)
        {
            // Narrator lines have an empty name, so they read ": text", as the last line checked
            // below shows.
            said.Add((say.Nvl ? "nvl " : "") + say.Name + ": " + say.Text);
            // a say line's attribute swaps the face within its auto group, found through the image names
            if (say.Text.StartsWith("Ann..."))
                Assert.Equal(["sad"], rt.State.Scene.Sprites.Single(s => s.Tag == "eileen").Attributes);
            return rt.Continue();
        }

        // The exact order of stops, including the inventory and pause events, which the default
        // branch answers with Continue.
        Assert.Equal(["SayEvent", "SayEvent", "InputEvent", "SayEvent", "MenuEvent", "SayEvent", "SayEvent",
            "InventoryEvent", "ScreenEvent", "SayEvent", "ShopEvent", "SayEvent", "SayEvent", "MapEvent",
            "PauseEvent", "HotspotEvent", "SayEvent", "MapEvent", "SayEvent", "SayEvent", "SayEvent", "SayEvent"], stops);
        Assert.Contains("Eileen: Bread is 9 coins today, a quarter off. Let me buy you one.", said);
        Assert.Contains("Eileen: Welcome to Brookvale!", said);
        Assert.Contains("Eileen: That's 3 handfuls of confetti. Where shall we go?", said);
        Assert.Contains("nvl Diary: Day one. I met Eileen, and she showed me Brookvale.", said);
        Assert.Equal(": The end.", said[^1]);
        Assert.Equal(new Dictionary<string, int> { ["apple"] = 3, ["bread"] = 1 }, rt.State.Inventory);
        // The money is a double, compared against 20 less the 9 for the bread and 2 more.
        Assert.Equal(20.0 - 9 - 2, rt.State.Vars["money"]);
        // The NVL page has been cleared by the end.
        Assert.Empty(rt.State.Nvl);
    }

    [Theory]
    [InlineData("game.yaml", "title: Broken: again", "game.yaml:1 YAML error")]
    [InlineData("game.yaml", "width: wide", "game.yaml:1 'width' should be a whole number")]
    [InlineData("game.yaml", null, "game.yaml:0 there is no game.yaml")]
    [InlineData("scripts/script.vns", "label start:\n    jump\n", "scripts/script.vns:2 ")]
    [InlineData("scripts/script.vns", "label start:\n    jump ending\n", "scripts/script.vns:2 there is no label 'ending'")]
    // a bare tag keeps a file-backed sprite's picture; only the line after it is wrong
    [InlineData("scripts/script.vns", "label start:\n    show kid calm\n    show kid\n    show kid sad\n", "scripts/script.vns:4 unknown expression \"sad\" for kid (found: calm)")]
    [InlineData("code/Broken.cs", "public static class Broken\n{\n    public static int F() => \"x\";\n}", "code/Broken.cs:3 C# CS0029")]
    public void Load_ReportsEachBrokenPartInErrors_AndKeepsTheDefaults(string file, string? text, string error)
    {
        // A minimal valid project is written first, so only the case's own file is wrong. A null
        // text deletes that file instead of writing it.
        File.WriteAllText(Path.Combine(_root, "game.yaml"), "title: Broken\n");
        Directory.CreateDirectory(Path.Combine(_root, "scripts"));
        Directory.CreateDirectory(Path.Combine(_root, "code"));
        Directory.CreateDirectory(Path.Combine(_root, "images"));
        // An empty "kid calm.png" is enough for a file-backed image kid with the expression calm.
        File.WriteAllText(Path.Combine(_root, "images", "kid calm.png"), "");
        File.WriteAllText(Path.Combine(_root, "scripts", "script.vns"), "label start:\n    \"Hi.\"\n");
        if (text == null) File.Delete(Path.Combine(_root, file));
        else File.WriteAllText(Path.Combine(_root, file), text);

        var project = GameProject.Load(_root);

        Assert.False(project.Ok);
        // Only the start of the first error is pinned, so the compiler and "jump" cases need not
        // match the rest of the message.
        Assert.StartsWith(error, project.Errors[0].Message);
        // Even after a failed load, Config keeps its default 1920 by 1080.
        Assert.Equal((1920, 1080), (project.Config.Width, project.Config.Height));
    }

    [Fact]
    public void SaveAndLoad_ResumesAtTheSameLine_WithATransformsNamedArguments()
    {
        var project = Sample();
        var saves = new SaveManager(Path.Combine(_root, "saves"));
        var rt = project.CreateRuntime(null);
        // the first line: show eileen happy at bounce(h=30)
        var line = Assert.IsType<SayEvent>(rt.Start());
        // The save is taken while the first line shows. Continuing afterwards proves that the load
        // does not lean on this runtime.
        saves.Save("1", rt, null);
        rt.Continue();

        var loaded = project.CreateRuntime(null);
        Assert.Equal(line.Text, Assert.IsType<SayEvent>(saves.Load("1", loaded)).Text);
        // At 0.2 s the bounce gives a YOffset of -30 to three decimals, so the named argument h=30
        // came back with the save.
        var (pose, _) = loaded.ComputeTransform(loaded.State.Scene.Sprites.Single(s => s.Tag == "eileen"), 0.2);
        Assert.Equal(-30, pose.YOffset, 3);
    }
}
