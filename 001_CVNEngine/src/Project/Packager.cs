using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace CVNEngine.Project;

/// <summary>
/// Makes new projects from a template, and packs a project with a player into the archive a
/// player of the game downloads.
/// </summary>
public static class Packager
{
    /// <summary>
    /// The systems a game can be packaged for. The launcher finds each one's player under
    /// <c>platforms/&lt;name&gt;</c> in the engine folder.
    /// </summary>
    public static readonly IReadOnlyList<string> Platforms = ["win", "linux", "mac"];

    /// <summary>The player's executable before it is renamed; the player project's AssemblyName.</summary>
    private const string PlayerExe = "CVNEnginePlayer";

    /// <summary>Characters that no folder or file name may hold on any of the <see cref="Platforms"/>.</summary>
    private static readonly char[] BadNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Copies <paramref name="templateDir"/> to a new folder of <paramref name="projectsDir"/>
    /// named after <paramref name="name"/>, and writes the name as the title and a new id into
    /// its game.yaml. Returns the new folder, in the form Directory.GetDirectories lists it.
    /// Throws when the name is taken, so nothing of another project is overwritten.
    /// </summary>
    public static string CreateProject(string templateDir, string projectsDir, string name)
    {
        // Spaces stay, so the launcher lists the folder as it was typed. Trailing dots and spaces
        // are dropped because Windows can't keep them on a folder name.
        var folder = new string(name.Where(c => !BadNameChars.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.', ' ');
        if (folder.Length == 0) throw new ArgumentException($"\"{name}\" has nothing a folder name can hold.");
        var dir = Path.Combine(projectsDir, folder);
        if (Directory.Exists(dir) || File.Exists(dir)) throw new IOException($"a project named \"{folder}\" already exists in {projectsDir}.");

        foreach (var file in Directory.EnumerateFiles(templateDir, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dir, Path.GetRelativePath(templateDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // The id names the save folder (SaveManager.DefaultFolder), so a new project gets one of its
        // own: the name's letters and digits, plus a random part so that a later project of the
        // same name doesn't open this one's saves.
        var slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        var id = (slug.Length > 0 ? slug + "_" : "") + Guid.NewGuid().ToString("N")[..8];
        var yaml = Path.Combine(dir, "game.yaml");
        // The template's other lines, comments included, are kept as they are.
        var lines = File.ReadAllLines(yaml).Select(l =>
            l.StartsWith("title:") ? "title: \"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
            : l.StartsWith("id:") ? "id: " + id
            : l);
        File.WriteAllLines(yaml, lines, new UTF8Encoding(false));
        return dir;
    }

    /// <summary>
    /// Writes a zip of the player in <paramref name="playerDir"/> and the project under
    /// <c>game/</c>, which the player started with no arguments finds beside itself and plays.
    /// The player's executable is renamed to <paramref name="exeName"/> (null: the game's title).
    /// <paramref name="output"/> is the zip to write, or a folder that gets
    /// <c>&lt;exe&gt;-&lt;version&gt;-&lt;platform&gt;.zip</c>. Returns the zip's path.
    /// </summary>
    public static string Package(GameProject project, string playerDir, string platform, string output, string? exeName)
    {
        if (!Platforms.Contains(platform)) throw new ArgumentException($"unknown platform \"{platform}\" (use {string.Join(", ", Platforms)})");
        var ext = platform == "win" ? ".exe" : "";
        var playerExe = Path.Combine(playerDir, PlayerExe + ext);
        if (!File.Exists(playerExe)) throw new FileNotFoundException("no " + platform + " player in " + playerDir, playerExe);
        exeName ??= new string(project.Config.Title.Where(char.IsLetterOrDigit).ToArray()) is { Length: > 0 } t ? t : "Game";

        var zipPath = Path.GetFullPath(output.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? output
            : Path.Combine(output, $"{exeName}-{project.Config.Version}-{platform}.zip"));
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
        // A rebuild replaces the last archive.
        File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // platforms/ holds the other systems' players when the player folder is the engine folder
        // itself; they don't belong in one system's download.
        foreach (var file in Files(playerDir, "platforms"))
        {
            var entry = Entry(playerDir, file);
            if (entry == PlayerExe + ext) entry = exeName + ext;
            // On Unix this keeps the file's mode, so the executable still runs once unzipped.
            zip.CreateEntryFromFile(file, entry, CompressionLevel.Optimal);
        }
        // downloads/ is where the launcher writes these archives.
        foreach (var file in Files(project.Root, "downloads"))
            zip.CreateEntryFromFile(file, "game/" + Entry(project.Root, file), CompressionLevel.Optimal);
        return zipPath;
    }

    /// <summary>Every file under <paramref name="root"/> except those in its top-level folder <paramref name="skip"/>.</summary>
    private static IEnumerable<string> Files(string root, string skip) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => !Entry(root, f).StartsWith(skip + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>A zip entry name: relative, with forward slashes on every system.</summary>
    private static string Entry(string root, string file) => Path.GetRelativePath(root, file).Replace('\\', '/');
}
