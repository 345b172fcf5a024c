using System.Diagnostics;

namespace CVNEngine.Tests;

/// <summary>The player and launcher tests start real windows: one at a time.</summary>
[CollectionDefinition("Player", DisableParallelization = true)]
public sealed class PlayerCollection;

/// <summary>
/// Starts the built player (its apphost, as a user does) under xvfb-run, with its own temp HOME and
/// XDG folders, and waits for it. The end-to-end tests of the player and the launcher go through it.
/// </summary>
public sealed class PlayerProcess : IDisposable
{
    /// <summary>The repository root: the folder that holds CVNEngine.sln.</summary>
    public static readonly string Root = FindRoot();

    /// <summary>The player's own output folder, in the configuration these tests were built in.</summary>
    public static string PlayerDir => Path.Combine(Root, "002_CVNEnginePlayer", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");

    /// <summary>A temp folder that stands for HOME; XDG folders are under it.</summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("cvn-home-").FullName;

    /// <summary>Set by each test: VN_* and anything else the run needs.</summary>
    public Dictionary<string, string> Env { get; } = new();

    public int ExitCode { get; private set; }
    public string Output { get; private set; } = "";

    /// <summary>Runs the player with these arguments; false when it had to be killed after the timeout.</summary>
    public bool Run(int timeoutSeconds, params string[] args)
    {
        var start = new ProcessStartInfo("xvfb-run")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in new[] { "-a", "-s", "-screen 0 1600x900x24", Path.Combine(PlayerDir, "CVNEnginePlayer") }.Concat(args))
            start.ArgumentList.Add(a);
        start.Environment["HOME"] = Home;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        start.Environment["XDG_CACHE_HOME"] = Path.Combine(Home, ".cache");
        start.Environment["ALSOFT_DRIVERS"] = "null";
        start.Environment["VN_NO_DIALOGS"] = "1";
        foreach (var (k, v) in Env) start.Environment[k] = v;
        using var p = Process.Start(start)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        bool done = p.WaitForExit(timeoutSeconds * 1000);
        if (!done) p.Kill(entireProcessTree: true);
        p.WaitForExit();
        ExitCode = p.ExitCode;
        Output = stdout.Result + stderr.Result;
        return done;
    }

    public void Dispose() => Directory.Delete(Home, true);

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "CVNEngine.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}
