/*
 * Covers Packager: CreateProject from the blank template that the player ships, and packaging
 * either through the player's --package command or by calling Packager.Package. The checks cover
 * the folder and Id made from a title, a refused taken name, and the entries of the built zip.
 * They also cover the error for a platform with no player, and the file name used when no exe name
 * is given.
 */
using System.IO.Compression;
using CVNEngine.Project;

namespace CVNEngine.Tests;

/// <summary>
/// Shares the "Player" collection with the launcher tests, so the two never run at the same time.
/// </summary>
[Collection("Player")]
public sealed class PackagerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cvn-pack-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The blank template the player ships.</summary>
    private static string Template() => Path.Combine(PlayerProcess.Root, "002_CVNEnginePlayer", "templates", "blank");

    private GameProject NewProject(string name)
    {
        // CreateProject returns the new folder, which must load without errors.
        var project = GameProject.Load(Packager.CreateProject(Template(), _root, name));
        Assert.True(project.Ok, string.Join("\n", project.Errors.Select(e => e.Message)));
        return project;
    }

    [Fact]
    public void CreateProject_GivesALoadingProjectWithTheTitleAndItsOwnId_AndRefusesATakenName()
    {
        var project = NewProject("Snow: \"Globe\"");

        // The folder name drops the colon and quote marks: "Snow: \"Globe\"" becomes "Snow Globe".
        Assert.Equal(Path.Combine(_root, "Snow Globe"), Directory.GetDirectories(_root).Single());
        Assert.Equal("Snow: \"Globe\"", project.Config.Title);
        Assert.StartsWith("snow_globe_", project.Config.Id);
        // A second project made from a similar title still gets a different Id.
        Assert.NotEqual(project.Config.Id, NewProject("Snow Globe 2").Config.Id);
        Assert.Throws<IOException>(() => Packager.CreateProject(Template(), _root, "Snow Globe"));
    }

    [Fact]
    public void PackageCommand_ZipsThePlayerWithTheExeRenamed_AndTheProjectUnderGame()
    {
        var project = NewProject("Snow Globe");
        // A downloads folder holding old.zip is put in the project, to show it is left out of the
        // package.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(project.Root, "downloads")).FullName, "old.zip"), "");
        using var player = new PlayerProcess();
        var zip = Path.Combine(_root, "out", "game.zip");

        // The arguments are the project, the --package command, the zip path, the platform and the
        // exe name.
        Assert.True(player.Run(60, project.Root, "--package", zip, "linux", "MyGame"), player.Output);

        Assert.Equal(0, player.ExitCode);
        Assert.Contains(zip, player.Output);
        using (var archive = ZipFile.OpenRead(zip))
        {
            var entries = archive.Entries.Select(e => e.FullName).ToList();
            // The exe is renamed to MyGame, the dll is kept, and the project is placed under game/
            // without its downloads.
            Assert.Contains("MyGame", entries);
            Assert.Contains("CVNEnginePlayer.dll", entries);
            Assert.Contains("game/game.yaml", entries);
            Assert.DoesNotContain("CVNEnginePlayer", entries);
            Assert.DoesNotContain(entries, e => e.StartsWith("game/downloads/"));
        }
        // another system's player is looked for under platforms/<name>, and there is none here
        var mac = Path.Combine(_root, "out", "mac.zip");
        Assert.True(player.Run(60, project.Root, "--package", mac, "mac", "MyGame"), player.Output);
        // Exit code 1, with a single output line naming the folder that was searched.
        Assert.Equal((1, "no mac player in " + Path.Combine(PlayerProcess.PlayerDir, "platforms", "mac")), (player.ExitCode, player.Output.Trim()));
        Assert.False(File.Exists(mac));
        // the launcher's form: a folder, with the archive and the exe named after the game
        var built = Packager.Package(project, PlayerProcess.PlayerDir, "linux", Path.Combine(project.Root, "downloads"), null);
        Assert.Equal(Path.Combine(project.Root, "downloads", "SnowGlobe-1.0-linux.zip"), built);
        // Asking for windows with a file path and an exe name throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Packager.Package(project, PlayerProcess.PlayerDir, "windows", zip, "MyGame"));
    }
}
