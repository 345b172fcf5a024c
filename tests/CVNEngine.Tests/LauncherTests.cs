/*
 * Starts the player with no arguments as a child process and steers it only through environment
 * variables. Each test then checks what the run leaves behind: the linked-projects list, the
 * project folders after a plugin is added and turned off, and the downloads folder after an
 * update. In the Check test it also reads the colours of the screenshot's log area. Run deletes
 * the previous screenshot and expects exit code 0 and a new shot. Every test gets its own
 * PlayerProcess, whose Home folder holds the projects, plugins, feed and temp folders.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using CVNEngine.Project;
using StbImageSharp;

namespace CVNEngine.Tests;

/// <summary>
/// The launcher (the player with no arguments) driven by the variables it reads: VN_PROJECTS,
/// VN_LAUNCHER_ADD, VN_LAUNCHER_STATE, VN_USER_PLUGINS, VN_UPDATE_FEED, and VN_LAUNCHER_SHOT, whose
/// screenshot also ends the run.
/// </summary>
[Collection("Player")]
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Owns the Home folder and the Env variables handed to the child. It is disposed with the
    /// test.
    /// </summary>
    private readonly PlayerProcess _launcher = new();
    private string Projects => Path.Combine(_launcher.Home, "projects");
    private string Shot => Path.Combine(_launcher.Home, "shot.png");

    public LauncherTests()
    {
        _launcher.Env["VN_PROJECTS"] = Projects;
        _launcher.Env["VN_LAUNCHER_SHOT"] = Shot;
        // the update's downloads folder is under the temp folder
        _launcher.Env["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_launcher.Home, "tmp")).FullName;
    }

    public void Dispose() => _launcher.Dispose();

    /// <summary>A project made as Create New Project makes it, from the template the player ships.</summary>
    private string NewProject(string parent, string name) => Packager.CreateProject(
        Path.Combine(PlayerProcess.PlayerDir, "templates", "blank"), Directory.CreateDirectory(parent).FullName, name);

    private void Run()
    {
        // Deleting the shot first means an image from an earlier run can never satisfy the check.
        File.Delete(Shot);
        // 90 is passed as the run's limit, and the output becomes the failure message.
        Assert.True(_launcher.Run(90), _launcher.Output);
        Assert.Equal(0, _launcher.ExitCode);
        Assert.True(File.Exists(Shot), _launcher.Output);
    }

    [Fact]
    public void AddedProject_IsLinked_NotCopied()
    {
        // The project is made outside the Projects folder, so linking and copying can be told
        // apart.
        var elsewhere = NewProject(Path.Combine(_launcher.Home, "elsewhere"), "Far Away");
        _launcher.Env["VN_LAUNCHER_ADD"] = elsewhere;

        Run();

        // The linked list holds just the path, and the projects folder stays empty.
        Assert.Equal([elsewhere], File.ReadAllLines(Path.Combine(_launcher.Home, ".config", "CVNEngine", "linked-projects.txt")));
        Assert.Empty(Directory.GetDirectories(Projects));
    }

    /// <summary>Check's summary is in the output log: green when clean, red when it lists problems.</summary>
    [Fact]
    public void CheckAtStart_IsGreenOnACleanProject_AndRedOnABrokenOne()
    {
        var project = NewProject(Projects, "Checked");
        // Both runs keep the same state and mode, so their screenshots differ only through the
        // project.
        _launcher.Env["VN_LAUNCHER_STATE"] = "main";
        _launcher.Env["VN_LAUNCHER_MODE"] = "dark";

        Run();
        Assert.Equal((true, false), LogColours());

        // One extra indented line at the end of the template script is enough for the second run's
        // Check to list a problem.
        File.AppendAllText(Path.Combine(project, "scripts", "script.vns"), "    $ nowhere = 1\n");
        Run();
        Assert.Equal((false, true), LogColours());
    }

    /// <summary>Whether the output log (below the actions, above the bottom bar) has green text, and red.</summary>
    private (bool Green, bool Red) LogColours()
    {
        // Decoded as RGB, three bytes per pixel, row by row.
        var image = ImageResult.FromMemory(File.ReadAllBytes(Shot), ColorComponents.RedGreenBlue);
        bool green = false, red = false;
        // Scans rows from 62% to 89% of the height and columns from 34% of the width to the right
        // edge, all with integer division. For a 1080-high image, rows 669 to 960 are scanned.
        for (int y = image.Height * 62 / 100; y < image.Height * 89 / 100; y++)
            for (int x = image.Width * 34 / 100; x < image.Width; x++)
            {
                int i = (y * image.Width + x) * 3, r = image.Data[i], g = image.Data[i + 1], b = image.Data[i + 2];
                // One pixel is enough to count. Green needs g ahead of r by more than 40 and ahead
                // of b by more than 30; red needs r ahead of both by more than 70.
                green |= g - r > 40 && g - b > 30;
                red |= r - g > 70 && r - b > 70;
            }
        return (green, red);
    }

    [Fact]
    public void PluginZip_IsUnpacked_Added_ThenTurnedOff()
    {
        var project = NewProject(Projects, "Host");
        var plugins = Directory.CreateDirectory(Path.Combine(_launcher.Home, "plugins")).FullName;
        // The zip holds one fog folder with a plugin.yaml, a C# file, a script and a file under
        // plugins.
        using (var zip = ZipFile.Open(Path.Combine(plugins, "fog.zip"), ZipArchiveMode.Create))
            foreach (var (entry, text) in new[] { ("fog/plugin.yaml", "name: Fog\nversion: \"1.0\"\n"), ("fog/code/Fog.cs", "public static class Fog { }\n"),
                         ("fog/scripts/fog.vns", "label fog:\n    return\n"), ("fog/plugins/fog.txt", "shared") })
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
        _launcher.Env["VN_USER_PLUGINS"] = plugins;

        _launcher.Env["VN_LAUNCHER_STATE"] = "add:fog";
        Run();
        // After unpacking, the zip is moved into "unpacked zips".
        Assert.True(File.Exists(Path.Combine(plugins, "unpacked zips", "fog.zip")));
        // plugin.yaml and the code go under code/plugins/fog, the scripts under
        // scripts/plugins/fog, and the plugins/ files into the project's own plugins folder.
        foreach (var file in new[] { "code/plugins/fog/plugin.yaml", "code/plugins/fog/Fog.cs", "scripts/plugins/fog/fog.vns", "plugins/fog.txt" })
            Assert.True(File.Exists(Path.Combine(project, file)), file);
        // The project still loads with the plugin's C# and script in it.
        Assert.True(GameProject.Load(project).Ok);

        // Turning the plugin off moves its code and scripts under plugins-off/fog.
        _launcher.Env["VN_LAUNCHER_STATE"] = "add:off-fog";
        Run();
        Assert.False(Directory.Exists(Path.Combine(project, "code", "plugins", "fog")));
        Assert.False(Directory.Exists(Path.Combine(project, "scripts", "plugins", "fog")));
        Assert.True(File.Exists(Path.Combine(project, "plugins-off", "fog", "code", "Fog.cs")));
        Assert.True(File.Exists(Path.Combine(project, "plugins-off", "fog", "scripts", "fog.vns")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UpdateFromALocalFeed_IsDownloaded_OnlyWhenItsChecksumMatches(bool checksumRight)
    {
        var feed = Directory.CreateDirectory(Path.Combine(_launcher.Home, "feed")).FullName;
        File.WriteAllText(Path.Combine(feed, "engine-99.0.tar.gz"), "the new engine");
        // The right checksum is the uppercase hex SHA-256 of the file's text. Otherwise a hex
        // string of the same length that does not match is used.
        var sha = checksumRight ? Convert.ToHexString(SHA256.HashData("the new engine"u8.ToArray())) : new string('0', 64);
        // The url is relative, a file next to feed.json.
        File.WriteAllText(Path.Combine(feed, "feed.json"),
            """{"version": "99.0", "linux": {"url": "engine-99.0.tar.gz", "sha256": "SHA"}}""".Replace("SHA", sha));
        _launcher.Env["VN_UPDATE_FEED"] = Path.Combine(feed, "feed.json");
        _launcher.Env["VN_LAUNCHER_STATE"] = "add:update";

        Run();

        // TMPDIR was set to Home/tmp, so the downloads folder is looked for there.
        var downloads = Path.Combine(_launcher.Env["TMPDIR"], "CVNEngine-downloads");
        // a refused download was made, then deleted: its folder is left empty
        Assert.Equal(checksumRight ? ["engine-99.0.tar.gz"] : [], Directory.GetFiles(downloads).Select(Path.GetFileName));
    }
}
