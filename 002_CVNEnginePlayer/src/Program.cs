using CVNEngine.Project;

namespace CVNEngine.Player;

/// <summary>
/// Entry point: checks the game project next to the executable (or given on the
/// command line as a folder) and runs it — or shows the launcher.
///
/// Extra commands (used by the editor's Export / Package actions):
///   game.exe &lt;projectFolder&gt; --translate &lt;language&gt;
///   game.exe &lt;projectFolder&gt; --package &lt;file.zip&gt; &lt;win|linux|mac&gt; &lt;exeName&gt;
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // ---------- command-line tools (no game window)
        if (args.Length == 3 && args[1] == "--translate")
        {
            var project = GameProject.Load(args[0]);
            if (!project.Ok)
            {
                foreach (var e in project.Errors) Console.Error.WriteLine(e.Message);
                return 1;
            }
            // trimmed and lower-cased as the launcher does, so both write to the same tl folder
            var newPerFile = TranslationTemplate.Generate(project, args[2].Trim().ToLowerInvariant());
            foreach (var (file, count) in newPerFile)
                Console.WriteLine($"{file}: {count} new to translate");
            return 0;
        }
        if (args.Length == 5 && args[1] == "--package")
        {
            var project = GameProject.Load(args[0]);
            if (!project.Ok)
            {
                foreach (var e in project.Errors) Console.Error.WriteLine(e.Message);
                return 1;
            }
            // The running system's player is this one: its own folder. Another system's sits under
            // platforms/<name>, where the launcher's Build Downloads finds it too.
            var running = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "mac" : "linux";
            var playerDir = args[3] == running ? AppContext.BaseDirectory : Path.Combine(AppContext.BaseDirectory, "platforms", args[3]);
            try { Console.WriteLine(Packager.Package(project, playerDir, args[3], args[2], args[4])); }
            catch (Exception e) when (e is ArgumentException or FileNotFoundException)
            {
                // an unknown system or a missing player, reported like a broken project
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        // ---------- the game / launcher
        string? folder = null;
        // A first argument not starting with "--" is taken as the project folder without checking
        // for game.yaml. Tool commands with any other argument count also end up here.
        if (args.Length > 0 && !args[0].StartsWith("--"))
        {
            folder = args[0];
        }
        else
        {
            // Look next to the executable for a "game" subfolder holding game.yaml.
            var candidate = Path.Combine(AppContext.BaseDirectory, "game");
            if (File.Exists(Path.Combine(candidate, "game.yaml")))
                folder = candidate;
        }

        // Started before the try so that a crash in any later step can be written to the log.
        CrashLog.Start(folder is null ? "launcher" : "game");
        try
        {
            Display.MakeDpiAware(); // Windows: draw at the real resolution (sharp, correct window size)
            CrashLog.Step("dpi aware set");
            if (folder is null)
            {
                using var launcher = new LauncherGame();
                launcher.Run();
            }
            else
            {
                CrashLog.Step("game folder: " + folder);
                using var game = new VnGame(folder);
                game.Run();
            }
            CrashLog.Step("closed normally");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from setup or the game loop is logged and turned into exit code 1.
            CrashLog.Crash(ex);
            return 1;
        }
    }
}
