using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CVNEngine.Player;

/// <summary>
/// Crash diagnostics for the shipped game: writes a per-step trace file and,
/// on any unhandled exception, a crash report plus a native message box.
/// </summary>
public static class CrashLog
{
    /// <summary>
    /// This serializes appends from different threads to the single trace file.
    /// </summary>
    static readonly object Lock = new();
    static string? _trace;
    static bool _crashed;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>Call first thing in Main.</summary>
    public static void Start(string kind)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            _trace = Path.Combine(Folder, kind + "-last.txt");
            // This overwrites the file, so only the latest run's steps are kept per kind.
            File.WriteAllText(_trace,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind} started: {Environment.CommandLine}\n" +
                $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), " +
                $".NET {Environment.Version}\n");
        }
        catch (Exception) { _trace = null; }
        // This is registered even when the trace file could not be created, so a crash report is
        // still written.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Crash(e.ExceptionObject as Exception);
    }

    /// <summary>Record a step reached; survives a hard crash that kills the
    /// process before its catch handler gets a chance to write.</summary>
    public static void Step(string what)
    {
        if (_trace == null) return;
        // Write failures are swallowed so that logging never throws into the caller.
        try { lock (Lock) File.AppendAllText(_trace, $"{DateTime.Now:HH:mm:ss.fff} {what}\n"); }
        catch (Exception) { }
    }

    /// <summary>Fatal: write crash-*.txt, tell the user.</summary>
    public static string? Crash(Exception? e)
    {
        // Only the first crash writes a report and shows a dialog; later calls return null.
        if (_crashed) return null;
        _crashed = true;

        string? crashFile = null;
        var report = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{e}\n";
        try
        {
            Directory.CreateDirectory(Folder);
            crashFile = Path.Combine(Folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            // The trace is read before the CRASH step is appended, so the report lists only the
            // steps before the crash.
            var trace = _trace != null && File.Exists(_trace) ? File.ReadAllText(_trace) : "";
            File.WriteAllText(crashFile, report + "\n--- steps ---\n" + trace);
            Step("CRASH: " + e?.GetType().Name + ": " + e?.Message);
        }
        // A report that couldn't be written is not named as saved.
        catch (Exception) { crashFile = null; }

        try { Console.Error.WriteLine(report); } catch (Exception) { }

        var detail = "Sorry, CVNEngine+ stopped because of an error:\n\n"
                   + $"{e?.GetType().Name}: {e?.Message}\n\n"
                   + (crashFile != null ? "Details were saved to:\n" + crashFile : "");
        ShowMessage("CVNEngine+ error", detail);
        return crashFile;
    }

    public static void ShowMessage(string title, string message)
    {
        // Setting this variable to any value suppresses every dialog.
        if (Environment.GetEnvironmentVariable("VN_NO_DIALOGS") != null) return;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                MessageBoxW(nint.Zero, message, title, 0x10); // MB_ICONERROR
                return;
            }
            // SDL2's dialog works even before/without a window on the other OSes.
            SDL_ShowSimpleMessageBox(0x10, Z(title), Z(message), nint.Zero);
        }
        catch (Exception) { }

        // SDL expects NUL-terminated UTF-8.
        static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");
    }

    /// <summary>
    /// The Create option makes the LocalApplicationData folder if it is missing.
    /// </summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "CVNEngine", "logs");

    [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SDL_ShowSimpleMessageBox(uint flags,
        byte[] title, byte[] message, nint window);
}
