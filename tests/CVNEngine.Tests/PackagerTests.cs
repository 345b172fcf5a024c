using System.IO.Compression;
using CVNEngine.Project;

namespace CVNEngine.Tests;

public sealed class PackagerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cvn-pack-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The blank template the player ships, found from the test's output folder up to CVNEngine.sln.</summary>
    private static string Template()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "CVNEngine.sln"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "002_CVNEnginePlayer", "templates", "blank");
    }

    private GameProject NewProject(string name)
    {
        var project = GameProject.Load(Packager.CreateProject(Template(), _root, name));
        Assert.True(project.Ok, string.Join("\n", project.Errors.Select(e => e.Message)));
        return project;
    }

    [Fact]
    public void CreateProject_GivesALoadingProjectWithTheTitleAndItsOwnId_AndRefusesATakenName()
    {
        var project = NewProject("Snow: \"Globe\"");

        Assert.Equal(Path.Combine(_root, "Snow Globe"), Directory.GetDirectories(_root).Single());
        Assert.Equal("Snow: \"Globe\"", project.Config.Title);
        Assert.StartsWith("snow_globe_", project.Config.Id);
        Assert.NotEqual(project.Config.Id, NewProject("Snow Globe 2").Config.Id);
        Assert.Throws<IOException>(() => Packager.CreateProject(Template(), _root, "Snow Globe"));
    }

    [Fact]
    public void Package_ZipsThePlayerWithTheExeRenamed_AndTheProjectUnderGame()
    {
        var project = NewProject("Snow Globe");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(project.Root, "downloads")).FullName, "old.zip"), "");
        var player = Directory.CreateDirectory(Path.Combine(_root, "player")).FullName;
        foreach (var file in new[] { "CVNEnginePlayer", "CVNEnginePlayer.dll", "platforms/win/CVNEnginePlayer.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(player, file))!);
            File.WriteAllText(Path.Combine(player, file), file);
        }

        // the command line's form: a zip path and an exe name
        var zip = Packager.Package(project, player, "linux", Path.Combine(_root, "out", "game.zip"), "MyGame");

        Assert.Equal(Path.Combine(_root, "out", "game.zip"), zip);
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(["CVNEnginePlayer.dll", "MyGame", "game/game.yaml", "game/scripts/script.vns"],
                archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        // the launcher's form: a folder, with the archive and the exe named after the game
        var built = Packager.Package(project, player, "linux", Path.Combine(project.Root, "downloads"), null);
        Assert.Equal(Path.Combine(project.Root, "downloads", "SnowGlobe-1.0-linux.zip"), built);
        Assert.Throws<ArgumentException>(() => Packager.Package(project, player, "windows", zip, "MyGame"));
    }
}
