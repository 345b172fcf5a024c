using System.Text.Json.Nodes;
using StbImageSharp;

namespace CVNEngine.Tests;

/// <summary>
/// The player run as a user runs it, on the sample game or a small one a test writes, under xvfb-run
/// with its own HOME (<see cref="PlayerProcess"/>). One collection: the runs take the machine's cores.
/// </summary>
[Collection("Player")]
public sealed class PlayerTests
{
    private static readonly string Sample = Path.Combine(PlayerProcess.Root, "samples", "demo");

    /// <summary>SaveManager.DefaultFolder under the run's HOME: XDG_CONFIG_HOME/CVNEngine/&lt;game id&gt;/saves.</summary>
    private static string Saves(PlayerProcess player, string gameId) =>
        Path.Combine(player.Home, ".config", "CVNEngine", gameId, "saves");

    [Fact]
    public void Autotest_PlaysTheSampleToItsEnd_WritingShots_AndThePersistentData()
    {
        using var player = new PlayerProcess();
        var shots = Path.Combine(player.Home, "shots");
        player.Env["VN_AUTOTEST"] = shots;

        Assert.True(player.Run(120, Sample), player.Output);

        Assert.Equal(0, player.ExitCode);
        var errors = Path.Combine(shots, "errors.txt");
        Assert.True(!File.Exists(errors) || File.ReadAllText(errors) == "", File.Exists(errors) ? File.ReadAllText(errors) : "");
        Assert.NotEmpty(Directory.GetFiles(shots, "shot*.png"));
        // the music, the sound and the voice were found and opened on the mixer
        Assert.DoesNotMatch("sound file not found|can't play", player.Output);
        // written when the story ends: the lines of its last label are among those seen
        var persistent = JsonNode.Parse(File.ReadAllText(Path.Combine(Saves(player, "cvnengine-demo"), "persistent.json")))!;
        Assert.Contains(persistent["SeenLines"]!.AsArray(), id => id!.GetValue<string>().StartsWith("home:"));
    }

    [Fact]
    public void AScriptError_EndsOnTheErrorScreen_NotACrash_AndErrorsTxtNamesTheFileAndLine()
    {
        using var player = new PlayerProcess();
        var shots = Autotest(player, "broken", "default n = 0\n\nlabel start:\n    \"One line.\"\n    $ n = 2 - \"a\"\n");

        Assert.Equal(0, player.ExitCode);
        Assert.Contains("scripts/script.vns:5 '-' needs numbers", File.ReadAllText(Path.Combine(shots, "errors.txt")));
    }

    [Fact]
    public void AVspaceInMidLine_LeavesItsLineInPlace_AndPutsTheGapBeforeTheNext()
    {
        using var player = new PlayerProcess();
        var shots = Autotest(player, "spaced", "label start:\n    \"One Two\"\n    \"One{vspace=80}Two\"\n");

        var (top, bottom) = TextRows(Path.Combine(shots, "shot00.png"));
        var (spacedTop, spacedBottom) = TextRows(Path.Combine(shots, "shot01.png"));
        Assert.Equal(top, spacedTop);
        // two lines and the 80 rows between them
        Assert.True(spacedBottom - spacedTop > 2 * (bottom - top) + 80, $"{top}-{bottom}, {spacedTop}-{spacedBottom}");
    }

    /// <summary>Writes a game of one script under the run's HOME and plays it with VN_AUTOTEST; returns the shots folder.</summary>
    private static string Autotest(PlayerProcess player, string id, string script)
    {
        var game = Directory.CreateDirectory(Path.Combine(player.Home, id, "scripts")).Parent!.FullName;
        File.WriteAllText(Path.Combine(game, "game.yaml"), $"title: {id}\nid: {id}\n");
        File.WriteAllText(Path.Combine(game, "scripts", "script.vns"), script);
        var shots = Path.Combine(player.Home, "shots");
        player.Env["VN_AUTOTEST"] = shots;
        Assert.True(player.Run(60, game), player.Output);
        return shots;
    }

    /// <summary>The first and last rows with bright text in the text box, above the quick menu, in the game's 1080 rows.</summary>
    private static (int Top, int Bottom) TextRows(string shot)
    {
        var image = ImageResult.FromMemory(File.ReadAllBytes(shot), ColorComponents.Grey);
        var rows = Enumerable.Range(image.Height * 73 / 100, image.Height * 20 / 100)
            .Where(y => Enumerable.Range(0, image.Width).Any(x => image.Data[y * image.Width + x] > 150)).ToList();
        return (rows.Min() * 1080 / image.Height, rows.Max() * 1080 / image.Height);
    }

    [Fact]
    public void Seq_OpensTheTitlesLoadScreen_ThenSavesInAGame_AndLoadsTheSlotBack()
    {
        using var player = new PlayerProcess();
        var seq = Directory.CreateDirectory(Path.Combine(player.Home, "seq")).FullName;
        // game pixels of the 1280x720 sample: the title's Start and Load, the game menu's Load tab,
        // the first save slot, the quick menu's Q.Save
        File.WriteAllText(Path.Combine(seq, "steps.txt"), """
            key Escape
            wait 0.3
            click 73 437
            wait 0.3
            shot title-load
            key Escape
            click 73 375
            wait 1.5
            key Escape
            click 229 194
            key Escape
            click 640 200
            click 640 200
            click 640 200
            wait 0.5
            key Escape
            click 415 38
            click 229 194
            key Enter
            wait 0.5
            click 757 688
            """);
        player.Env["VN_SCREEN"] = "seq";
        player.Env["VN_SEQ"] = Path.Combine(seq, "steps.txt");

        Assert.True(player.Run(120, Sample), player.Output);

        Assert.Equal(0, player.ExitCode);
        Assert.True(File.Exists(Path.Combine(seq, "title-load.png")));
        var saves = Saves(player, "cvnengine-demo");
        Assert.True(File.Exists(Path.Combine(saves, "1-1.png")), "the slot's thumbnail");
        // saved at the first line, moved on to the name input, loaded: the quick save is at the first line again
        string Preview(string slot) => JsonNode.Parse(File.ReadAllText(Path.Combine(saves, slot + ".json")))!["Info"]!["Preview"]!.GetValue<string>();
        Assert.Equal("Hello! I'm Eileen, and this is the CVNEngine+ demo.", Preview("1-1"));
        Assert.Equal(Preview("1-1"), Preview("quick-1"));
    }

    [Fact]
    public void TestCrash_ExitsWithOne_AndWritesACrashReport()
    {
        using var player = new PlayerProcess();
        player.Env["VN_TEST_CRASH"] = "1";

        Assert.True(player.Run(60, Sample), player.Output);

        Assert.Equal(1, player.ExitCode);
        var report = Assert.Single(Directory.GetFiles(Path.Combine(player.Home, ".local", "share", "CVNEngine", "logs"), "crash-*.txt"));
        Assert.Contains("InvalidOperationException: test crash", File.ReadAllText(report));
    }
}
