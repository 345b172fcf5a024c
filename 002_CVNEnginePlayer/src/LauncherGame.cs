/*
 * Runs a MonoGame window that lists visual novel projects from the projects folder, from linked
 * folders elsewhere and from the engine's samples, and lets the user create, check, launch, build,
 * delete and translate them. Each Update drains paths queued by drag-and-drop or by the background
 * folder picker, then maps the mouse into a fixed 1600×900 canvas. Draw renders that canvas
 * off-screen and scales it, letterboxed, into the window. Background work (picker, builds, update
 * check, downloads) reports only through Say, which appends under a lock to the shared log drawn
 * on the main and plugins pages. Plugins count as in a project when code/plugins/<id>/plugin.yaml
 * exists, and are turned off by moving their folders under plugins-off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CVNEngine.Plugins;
using CVNEngine.Project;
using CVNEngine.Script;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace CVNEngine.Player;

/// <summary>A small GUI for making and trying projects: pick one, run it, build its downloads, open its folders.</summary>
public sealed class LauncherGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Set on the UI thread and cleared by the picker task in its finally block, so it is volatile;
    /// while true, a second picker is refused and the sidebar link reads "Choosing..." and is
    /// disabled.
    /// </summary>
    private volatile bool _picking;
    /// <summary>Projects dragged onto the window land here; files can arrive from the drag thread.</summary>
    private readonly ConcurrentQueue<string> _toAdd = new();
    /// <summary>The launcher ships next to the player, so "set up a new project" can copy the blank template.</summary>
    private readonly string _engineDir = AppContext.BaseDirectory;
    private readonly GraphicsDeviceManager _graphics;
    /// <summary>
    /// These four are created in LoadContent and are null until then, so nothing may draw or build
    /// UI before LoadContent has run.
    /// </summary>
    private SpriteBatch _batch = null!;
    private RenderTarget2D _frame = null!;
    private GameAssets _assets = null!;
    private Ui _ui = null!;
    /// <summary>
    /// The virtual canvas every layout coordinate in this class uses; Letterbox scales it uniformly
    /// into the window, so all positions below are in 1600×900 units whatever the window size.
    /// </summary>
    private const int W = 1600, H = 900;

    /// <summary>
    /// Name is the folder name, with " (sample)" appended for engine samples; Linked marks folders
    /// read from the linked-projects file rather than found inside ProjectsDir. Records compare by
    /// value, which ProjectRow relies on when it uses IndexOf.
    /// </summary>
    private sealed record ProjectEntry(string Name, string Path, bool IsSample, bool Linked = false);
    /// <summary>
    /// Id is the plugin's folder name and becomes the folder name inside a project; Dir is the
    /// source folder the files are copied from; Bundled is true for plugins found in the engine's
    /// plugins folder.
    /// </summary>
    private sealed record PluginEntry(string Id, string Name, string Version, string Author, string Description, string Usage, string Dir, bool Bundled);

    private List<ProjectEntry> _projects = new();
    /// <summary>
    /// Index into _projects, or -1 when the list is empty; Selected bounds-checks it, so a stale
    /// index yields null rather than throwing.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Shared log that background tasks also write to; every read and write holds a lock on the
    /// list itself, and Say keeps at most 200 entries.
    /// </summary>
    private readonly List<string> _output = new();
    /// <summary>
    /// Non-null means a text-entry modal is open and holds what has been typed so far;
    /// _typingLanguage chooses between the translation modal and the new-project modal.
    /// </summary>
    private string? _typing;
    private bool _typingLanguage;
    /// <summary>
    /// When set, the delete confirmation modal is shown for this entry and OnText routes Enter and
    /// Escape to it.
    /// </summary>
    private ProjectEntry? _confirmDelete;
    /// <summary>
    /// How many wrapped log lines the view is scrolled up from the newest one; zero shows the
    /// newest line at the bottom.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Ensures the environment-driven one-off actions in Update run at most once; it is set only
    /// when one of them actually fires.
    /// </summary>
    private bool _testDone;
    private bool _dark = true;
    /// <summary>
    /// Name of one of the Accents entries; ReadPrefs resets an unknown saved name to "Blue", while
    /// an unknown name from the environment leaves the base theme colours in place.
    /// </summary>
    private string _accent = "Blue";
    private List<PluginEntry> _plugins = new();
    private static string LinkedFile => Brand.DataFolder(Environment.SpecialFolder.ApplicationData, "linked-projects.txt");

    /// <summary>
    /// Each accent has one colour for dark mode and one for light. The Blue pair equals the base
    /// Accent values set in ApplyMode, which is why ApplyMode skips Blue. The preferences page lays
    /// them out three to a row.
    /// </summary>
    private static readonly (string Name, Color Dark, Color Light)[] Accents =
    {
        ("Blue", new Color(96, 156, 212), new Color(0, 95, 184)),
        ("Teal", new Color(86, 172, 164), new Color(0, 118, 110)),
        ("Purple", new Color(158, 132, 214), new Color(102, 64, 172)),
        ("Rose", new Color(214, 124, 152), new Color(168, 52, 92)),
        ("Amber", new Color(214, 168, 92), new Color(158, 100, 0)),
        ("Green", new Color(122, 182, 122), new Color(38, 120, 60)),
    };

    /// <summary>Folders the builder linked from elsewhere, one per line.</summary>
    private static List<string> LinkedFolders()
    {
        // Blank lines are dropped and exact duplicates removed; any read error yields an empty
        // list so Refresh and AddExisting keep working without the file.
        try { return File.Exists(LinkedFile) ? File.ReadAllLines(LinkedFile).Where(l => l.Trim().Length > 0).Distinct().ToList() : new List<string>(); }
        catch { return new List<string>(); }
    }

    private static void SaveLinked(List<string> folders)
    {
        // Failures are swallowed: a failed save only means the link list isn't remembered after a
        // restart.
        try
        {
            // The data folder may not exist on first use, and WriteAllLines needs its parent
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(LinkedFile)!);
            File.WriteAllLines(LinkedFile, folders.Distinct());
        }
        catch { }
    }

    private void HookFileDrop()
    {
        // Each dropped path is only queued; Update drains the queue through AddQueuedProjects, so
        // AddExisting and the project list are touched only on the game loop.
        Window.FileDrop += (_, e) => { foreach (var path in e.Files) _toAdd.Enqueue(path); };
    }

    /// <summary>
    /// Runs every Update; each queued path is handled in arrival order, so dropping three folders
    /// adds three entries in one frame.
    /// </summary>
    private void AddQueuedProjects()
    {
        while (_toAdd.TryDequeue(out var path)) AddExisting(path);
    }

    /// <summary>The project a dragged or picked path means: the folder itself, or a folder that contains a game.yaml.</summary>
    private static string? FindProject(string path)
    {
        // Dropping the game.yaml file itself means the folder that contains it.
        if (File.Exists(path) && Path.GetFileName(path).Equals("game.yaml", StringComparison.OrdinalIgnoreCase))
            return Path.GetDirectoryName(path);
        if (!Directory.Exists(path)) return null;
        // Checked before the subfolder scan, so a project that itself has subfolders with
        // game.yaml still resolves to itself.
        if (File.Exists(Path.Combine(path, "game.yaml"))) return path;
        var inside = Directory.GetDirectories(path).Where(d => File.Exists(Path.Combine(d, "game.yaml"))).ToList();
        // Exactly one immediate subfolder with a game.yaml is accepted, e.g. an extracted folder
        // holding MyGame/game.yaml resolves to MyGame; zero or several matches are ambiguous and
        // give null.
        return inside.Count == 1 ? inside[0] : null;
    }

    /// <summary>
    /// Resolves a dropped or picked path to a project folder, adds it to the list (linking it when
    /// it lies outside ProjectsDir), selects it and switches to the project page; nothing is copied
    /// or moved.
    /// </summary>
    private void AddExisting(string path)
    {
        var dir = FindProject(path);
        if (dir == null)
        {
            // Trailing separators are trimmed first; otherwise GetFileName of "C:\Games\Foo\"
            // would be empty instead of "Foo".
            Say(Path.GetFileName(path.TrimEnd('/', '\\')) + ": not a CVNEngine+ project (no game.yaml in it).");
            return;
        }
        // Normalising to a full path without a trailing separator gives one stored form per
        // folder, so the linked file and later SamePath checks agree.
        dir = Path.GetFullPath(dir).TrimEnd('/', '\\');
        var already = _projects.FirstOrDefault(p => SamePath(p.Path, dir));
        // A duplicate is not added again; it is reselected by its stored path and the user is
        // told.
        if (already != null) { Refresh(already.Path); _page = Page.Project; Say(DisplayName(already) + " is already in the list."); return; }
        // Folders directly inside ProjectsDir are already found by Refresh's scan, so only folders
        // elsewhere are written to the linked file.
        if (!SamePath(Path.GetDirectoryName(dir) ?? "", ProjectsDir))
        {
            var list = LinkedFolders();
            list.Add(dir);
            SaveLinked(list);
        }
        // Refresh selects the new entry by exact path; if no entry matches it, Refresh falls back
        // to the first entry.
        Refresh(dir);
        _page = Page.Project;
        Say($"Added {Path.GetFileName(dir)} ({dir}). It stays where it is; nothing was copied.");
    }

    private void RemoveFromList(ProjectEntry p)
    {
        // Only the linked-projects file changes; the entry disappears because Refresh no longer
        // finds it in that file.
        SaveLinked(LinkedFolders().Where(f => !SamePath(f, p.Path)).ToList());
        Say("Removed " + p.Name + " from the list. The folder itself wasn't touched: " + p.Path);
        // Moves the selection up one, never below zero; Refresh then clamps it to the shortened
        // list.
        _selected = Math.Max(0, _selected - 1);
        Refresh();
    }

    /// <summary>
    /// Both paths are made absolute and stripped of trailing separators, then compared
    /// case-insensitively on Windows and macOS and ordinally elsewhere; on Windows "C:\Games\Foo\"
    /// and "c:\games\foo" are the same folder.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'),
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Native folder picker on a background thread, so the window doesn't freeze while the dialog is open.</summary>
    private void PickFolder()
    {
        // One picker at a time: a second click while the dialog is open does nothing.
        if (_picking) return;
        _picking = true;
        Task.Run(() =>
        {
            try
            {
                // The chosen path goes through the same queue as dropped files, so AddExisting
                // runs on the game loop and not on this task.
                if (RunPicker() is { } chosen) _toAdd.Enqueue(chosen);
            }
            catch (Exception ex)
            {
                // Say is safe here because it locks the log; a missing tool such as zenity, which
                // makes Process.Start throw, ends up here.
                Say("Couldn't open the folder picker: " + ex.Message + ". Drag the project folder onto this window instead.");
            }
            finally { _picking = false; }
        });
    }

    /// <summary>
    /// Runs an external folder dialog for the current OS and returns what it prints on standard
    /// output, or null when nothing was chosen (Cancel prints nothing). It blocks until the dialog
    /// closes, which is why PickFolder calls it from a task.
    /// </summary>
    private static string? RunPicker()
    {
        ProcessStartInfo psi;
        if (OperatingSystem.IsWindows())
        {
            // Windows Forms dialogs need a single-threaded apartment, hence -STA; the console
            // stays hidden and a TopMost owner form keeps the dialog in front of the launcher.
            psi = new ProcessStartInfo("powershell.exe")
            {
                ArgumentList =
                {
                    "-NoProfile", "-STA", "-WindowStyle", "Hidden", "-Command",
                    "Add-Type -AssemblyName System.Windows.Forms; [System.Windows.Forms.Application]::EnableVisualStyles(); "
                    + "$d = New-Object System.Windows.Forms.FolderBrowserDialog; $d.Description = 'Choose a CVNEngine+ project folder (the one with game.yaml)'; $d.ShowNewFolderButton = $false; "
                    + "$f = New-Object System.Windows.Forms.Form; $f.TopMost = $true; if ($d.ShowDialog($f) -eq 'OK') { $d.SelectedPath }"
                }
            };
        }
        else if (OperatingSystem.IsMacOS())
        {
            // osascript prints the chosen folder as a POSIX path ending in "/", which AddExisting
            // trims.
            psi = new ProcessStartInfo("osascript") { ArgumentList = { "-e", "POSIX path of (choose folder with prompt \"Choose a CVNEngine+ project folder\")" } };
        }
        else
        {
            // zenity prints the selected directory on standard output and nothing on cancel.
            psi = new ProcessStartInfo("zenity") { ArgumentList = { "--file-selection", "--directory", "--title=Choose a CVNEngine+ project folder" } };
        }
        // Reading standard output needs redirection, and redirection needs UseShellExecute off.
        psi.RedirectStandardOutput = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using var proc = Process.Start(psi)!;
        // Output is read to the end before waiting, so a full pipe can't keep the child from
        // exiting; Trim removes the trailing newline each tool prints.
        var chosen = proc.StandardOutput.ReadToEnd().Trim();
        proc.WaitForExit();
        return chosen.Length > 0 ? chosen : null;
    }

    /// <summary>Where new projects are created. Tests use VN_PROJECTS.</summary>
    public static string ProjectsDir => Environment.GetEnvironmentVariable("VN_PROJECTS")
        ?? Brand.DocumentsFolder("Projects");

    /// <summary>
    /// Only window settings and event hooks are set here; the graphics device, fonts and project
    /// list come later in LoadContent.
    /// </summary>
    public LauncherGame()
    {
        var (winW, winH) = Display.DefaultWindowSize();
        _graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = winW, PreferredBackBufferHeight = winH };
        IsMouseVisible = true;
        Window.AllowUserResizing = true;
        Window.Title = "CVNEngine+";
        // All typing for the modals arrives through TextInput rather than by polling the keyboard.
        Window.TextInput += OnText;
        HookFileDrop();
    }

    /// <summary>
    /// Order matters here: UI objects exist before anything draws, LoadMode sets Theme colours
    /// before the first frame, LoadPlugins also unpacks any dropped zips, and CheckForUpdate and
    /// CleanOldDownloads start background tasks that report later through Say.
    /// </summary>
    protected override void LoadContent()
    {
        WindowIcon.Set(Window);
        _batch = new SpriteBatch(GraphicsDevice);
        // A 1×1 placeholder; Draw passes it by reference to Display.Ensure each frame together
        // with the letterbox size.
        _frame = new RenderTarget2D(GraphicsDevice, 1, 1);
        _assets = new GameAssets(GraphicsDevice);
        _ui = new Ui(_assets);
        LoadMode();
        LoadPlugins();
        CheckForUpdate();
        CleanOldDownloads();
        // Refresh lists this folder with Directory.GetDirectories, which throws if the folder is
        // missing, so it is created first.
        Directory.CreateDirectory(ProjectsDir);
        Refresh();
        Say("Projects folder: " + ProjectsDir);
        // The getting-started hint shows only when there are no projects or only samples.
        if (_projects.Count == 0 || _projects.All(p => p.IsSample))
            Say("Click \"+ Create New Project\" to start your first game.");
        Say("To add a project from somewhere else, drag its folder onto this window or click \"Add Existing\".");
        // VN_LAUNCHER_STATE presets a screen for automated runs: "main" runs Check on the
        // selection, "new" opens the new-project modal with a name typed in, "delete" opens the
        // confirmation for a non-sample selection, and "plugins" or "prefs" switch page.
        var state = Environment.GetEnvironmentVariable("VN_LAUNCHER_STATE");
        if (state == "main" && Selected != null) Check(Selected);
        else if (state == "new") _typing = "Snow Globe Shrine";
        else if (state == "delete") _confirmDelete = Selected is { IsSample: false } s ? s : null;
        else if (state == "plugins") _page = Page.Plugins;
        else if (state == "prefs") _page = Page.Preferences;
    }

    /// <summary>
    /// Rebuilds the project list from scratch: scanned folders and linked folders together, sorted
    /// by name case-insensitively, then samples appended in folder order so samples always come
    /// last. Passing a path selects that entry; otherwise the previous index is kept within range.
    /// </summary>
    private void Refresh(string? select = null)
    {
        var entries = new List<ProjectEntry>();
        // Only immediate subfolders that hold a game.yaml count as projects.
        foreach (var dir in Directory.GetDirectories(ProjectsDir).OrderBy(x => x))
            if (File.Exists(Path.Combine(dir, "game.yaml"))) entries.Add(new ProjectEntry(Path.GetFileName(dir), dir, false));
        // A linked folder that has lost its game.yaml is skipped but stays in the linked file, and
        // one already found by the scan is not listed twice.
        foreach (var linked in LinkedFolders())
            if (File.Exists(Path.Combine(linked, "game.yaml")) && !entries.Any(p => SamePath(p.Path, linked)))
                entries.Add(new ProjectEntry(Path.GetFileName(linked), linked, false, Linked: true));
        entries = entries.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var samples = EngineFolder("samples");
        if (Directory.Exists(samples))
            foreach (var dir in Directory.GetDirectories(samples).OrderBy(x => x))
                if (File.Exists(Path.Combine(dir, "game.yaml"))) entries.Add(new ProjectEntry(Path.GetFileName(dir) + " (sample)", dir, true));
        _projects = entries;
        // With a path, selection is an exact string match; without one the old index is clamped,
        // so with 5 entries an old index of 6 becomes 4 and an empty list gives -1.
        _selected = select != null ? entries.FindIndex(p => p.Path == select) : Math.Min(_selected, entries.Count - 1);
        // An unmatched path (FindIndex returns -1) falls back to the first entry when there is
        // one.
        if (_selected < 0 && entries.Count > 0) _selected = 0;
    }

    private void Say(string line)
    {
        // Background tasks (picker, build, update check, Launch's Exited handler) call Say, so
        // every access to _output holds this lock.
        lock (_output)
        {
            _output.Add(line);
            // Drops the oldest line once the log passes 200, so the log never holds more than 200
            // unwrapped lines.
            if (_output.Count > 200) _output.RemoveAt(0);
        }
    }

    /// <summary>One callback for all typing modals - keyboard input can't touch the UI thread state.</summary>
    private void OnText(object? sender, TextInputEventArgs e)
    {
        // The delete confirmation takes precedence over text entry; there, only Enter (delete) and
        // Escape (cancel) do anything.
        if (_confirmDelete != null)
        {
            if (e.Key == Keys.Escape) _confirmDelete = null;
            else if (e.Key == Keys.Enter) DeleteProject(_confirmDelete);
            return;
        }
        // With no modal open, typed characters are ignored.
        if (_typing == null) return;
        // Backspace removes the last character and does nothing on an empty string.
        if (e.Key == Keys.Back) { if (_typing.Length > 0) _typing = _typing[..^1]; }
        else if (e.Key == Keys.Enter) { if (_typingLanguage) GenerateTranslations(); else CreateProject(); }
        else if (e.Key == Keys.Escape) _typing = null;
        else if (!char.IsControl(e.Character) && _typing.Length < 40) _typing += e.Character;
    }

    /// <summary>
    /// Closes the language modal first, so it closes even when nothing else happens. The language
    /// is trimmed and lowercased, so " French " becomes "french". It requires a selected project
    /// that loads without script errors, logs how many new entries each file got, and opens
    /// tl/&lt;language&gt; (Open creates the folder if it's missing).
    /// </summary>
    private void GenerateTranslations()
    {
        var language = _typing?.Trim().ToLowerInvariant();
        _typing = null;
        _typingLanguage = false;
        if (string.IsNullOrEmpty(language) || Selected is not { } proj) return;
        try
        {
            var project = GameProject.Load(proj.Path);
            if (!project.Ok)
            {
                Say($"{proj.Name}: fix the {project.Errors.Count} script problem(s) first (Check Script).");
                return;
            }
            var added = TranslationTemplate.Generate(project, language);
            // Generate returns one (file, count) pair per file that gained entries; an empty
            // result means every line already had one.
            if (added.Count == 0) Say(language + ": everything already has a translation entry.");
            else foreach (var (file, count) in added) Say($"{file}: {count} new to translate");
            Open(Path.Combine(proj.Path, "tl", language));
        }
        catch (Exception ex) { Say("Couldn't generate translations: " + ex.Message); }
    }

    /// <summary>
    /// Same layout as the new-project modal, with the entered text being the language name.
    /// </summary>
    private void DrawLanguageModal()
    {
        var m = ModalRect;
        ModalFrame("Generate Translations");
        _ui.Text("Language (one word, like french or japanese):", new Vector2(m.X + 40, m.Y + 104), 21, Theme.Dim);
        var field = new Rectangle(m.X + 40, m.Y + 140, m.Width - 80, 48);
        _ui.Rect(field, Theme.Background);
        _ui.Border(field, Theme.Dim * 0.4f);
        _ui.Rect(new Rectangle(field.X, field.Bottom - 2, field.Width, 2), Theme.Accent);
        // Blinks the caret every half second: whole half-seconds elapsed today decide it, so at
        // 12.3 s (24 half-seconds) it shows and at 12.6 s (25) it doesn't.
        var caret = (int)(DateTime.Now.TimeOfDay.TotalSeconds * 2) % 2 == 0 ? "|" : "";
        _ui.Text(_typing + caret, new Vector2(field.X + 12, field.Y + 10), 23, Theme.Text, false);
        var actions = m.Bottom - 62;
        // Generate stays disabled until something other than whitespace is typed.
        if (Link("Generate",
            m.Right - 40 - _ui.Measure("Generate", 25).X, actions, 25, Theme.Accent,
            !string.IsNullOrWhiteSpace(_typing))) GenerateTranslations();
        if (Link("Cancel",
            m.Right - 180 - _ui.Measure("Cancel", 25).X, actions, 25, Theme.Dim))
        { _typing = null; _typingLanguage = false; }
    }

    /// <summary>
    /// Copies the blank template from the engine folder into ProjectsDir under the typed name via
    /// Packager.CreateProject, which returns the new folder; a blank name just closes the modal and
    /// any exception becomes a log line.
    /// </summary>
    private void CreateProject()
    {
        var name = _typing?.Trim();
        _typing = null;
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            var dir = Packager.CreateProject(Path.Combine(_engineDir, "templates", "blank"), ProjectsDir, name);
            // Selecting by the returned path makes the new project the current one straight away.
            Refresh(select: dir);
            Say("Created " + dir);
            Say("Press Launch to play it, or Open scripts to start writing.");
        }
        catch (Exception ex) { Say("Couldn't create the project: " + ex.Message); }
    }

    /// <summary>
    /// Closes the confirmation first, so the modal goes away even if the move fails. Samples are
    /// refused here as well as in the UI. The folder goes to the system trash via
    /// Trash.MoveToTrash, the selection moves up one, and the list is rebuilt.
    /// </summary>
    private void DeleteProject(ProjectEntry p)
    {
        _confirmDelete = null;
        if (p.IsSample) return;
        try
        {
            Trash.MoveToTrash(p.Path);
            Say($"Deleted {p.Name} (moved to the {TrashName}).");
            _selected = Math.Max(0, _selected - 1);
            Refresh();
        }
        catch (Exception ex) { Say("Couldn't delete " + p.Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Null whenever _selected is -1 or has fallen past the end of the list.
    /// </summary>
    private ProjectEntry? Selected => _selected >= 0 && _selected < _projects.Count ? _projects[_selected] : null;

    /// <summary>
    /// Starts a new process of the running executable with the project folder as its only argument,
    /// then watches for a non-zero exit and logs the matching crash report or the last recorded
    /// steps. Start failures become a log line.
    /// </summary>
    private void Launch(ProjectEntry p)
    {
        try
        {
            var exe = Environment.ProcessPath!;
            // Taken before the process starts, so only crash reports written during this run are
            // matched later.
            var started = DateTime.Now;
            var proc = Process.Start(new ProcessStartInfo(exe) { ArgumentList = { p.Path }, UseShellExecute = false })!;
            Say("Launched " + p.Name + ". In the game, press F5 after editing scripts to reload them.");
            if (proc == null) return;
            // Exited is raised only with EnableRaisingEvents on; the handler runs on a thread-pool
            // thread, which is why everything it does goes through Say.
            proc.EnableRaisingEvents = true;
            proc.Exited += (_, _) =>
            {
                if (proc.ExitCode == 0) return;
                Say($"{p.Name} closed with an error (code {proc.ExitCode}).");
                // Prefers a crash-*.txt written no earlier than two seconds before the recorded
                // start, newest first; it logs three lines after the first and the file's path.
                // Without one it logs the last four lines of game-last.txt. Read errors are
                // ignored.
                try
                {
                    // A report this close made. Yesterday's leftover would be a lie.
                    var report = new DirectoryInfo(CrashLog.Folder).GetFiles("crash-*.txt")
                        .Where(f => f.LastWriteTime >= started.AddSeconds(-2))
                        .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                    var steps = Path.Combine(CrashLog.Folder, "game-last.txt");
                    if (report != null)
                    {
                        foreach (var line in File.ReadLines(report.FullName).Skip(1).Take(3)) Say("  " + line.Trim());
                        Say("Full report: " + report.FullName);
                    }
                    else if (File.Exists(steps))
                    {
                        Say("Last steps before it closed:");
                        foreach (var line in File.ReadLines(steps).TakeLast(4)) Say("  " + line);
                        Say("Log: " + steps);
                    }
                }
                catch (Exception) { }
            };
        }
        catch (Exception ex) { Say("Couldn't start " + p.Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Loads and validates the project synchronously on the game loop. On success it logs counts of
    /// labels, SayInstr instructions in the compiled program and database items; otherwise it logs
    /// each error message on its own line.
    /// </summary>
    private void Check(ProjectEntry p)
    {
        var project = GameProject.Load(p.Path);
        if (project.Ok)
        {
            var program = project.Program;
            Say($"{p.Name}: no errors. {program.Labels.Count} labels, {program.Code.OfType<SayInstr>().Count()} lines of dialogue, {project.Database.Items.Count} items.");
        }
        else
        {
            Say($"{p.Name}: {project.Errors.Count} problem(s):");
            foreach (var e in project.Errors) Say("  " + e.Message);
        }
    }

    /// <summary>
    /// Set before a build task starts and cleared in its finally block, so it is volatile; DrawMain
    /// disables the Build link while it's true.
    /// </summary>
    private volatile bool _busy;

    /// <summary>
    /// Validation runs on the game loop so errors show at once through Check; only packaging runs
    /// in the background. Each entry of Packager.Platforms is packaged into
    /// &lt;project&gt;/downloads and the folder is opened at the end.
    /// </summary>
    private void Build(ProjectEntry p)
    {
        var project = GameProject.Load(p.Path);
        if (!project.Ok) { Check(p); Say("Fix these before building."); return; }
        var outDir = Path.Combine(p.Path, "downloads");
        _busy = true;
        Say("Building downloads for " + p.Name + "... (this takes a minute)");
        Task.Run(() =>
        {
            try
            {
                foreach (var platform in Packager.Platforms)
                {
                    // On Windows the Windows player is the engine folder itself; every other case
                    // looks for a player under platforms/<name> and skips the platform if that
                    // folder is absent.
                    var playerDir = platform == "win" && OperatingSystem.IsWindows() ? _engineDir : Path.Combine(_engineDir, "platforms", platform);
                    if (!Directory.Exists(playerDir)) { Say("  " + platform + ": skipped (no player for it in this install)"); continue; }
                    var archive = Packager.Package(project, playerDir, platform, outDir, null);
                    // The size uses integer division, so 5,500,000 bytes shows as 5 MB and
                    // anything under 1 MiB as 0 MB.
                    Say($"  {Path.GetFileName(archive)}  ({new FileInfo(archive).Length / 1024 / 1024} MB)");
                }
                Say("Done. The files are in " + outDir);
                Open(outDir);
            }
            catch (Exception ex) { Say("Build failed: " + ex.Message); }
            finally { _busy = false; }
        });
    }

    /// <summary>
    /// Shows a folder in the platform's file manager. The folder is created first, so links to
    /// folders a project doesn't have yet (downloads, tl/&lt;language&gt;) still open something, at
    /// the cost of creating it.
    /// </summary>
    private void Open(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // Explorer takes a single command line, so the path is wrapped in quotes; open and
            // xdg-open get it as one argument.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { path });
            else Process.Start("xdg-open", new[] { path });
        }
        catch (Exception ex) { Say("Couldn't open " + path + ": " + ex.Message); }
    }

    /// <summary>
    /// Largest 16:9 rectangle that fits the back buffer, centred. For 1920×1200, scale = min(1.2,
    /// 1.333) = 1.2, giving 1920×1080 at (0, 60) with 60-pixel bars above and below.
    /// </summary>
    private Rectangle Letterbox()
    {
        var b = GraphicsDevice.PresentationParameters;
        float scale = MathF.Min(b.BackBufferWidth / (float)W, b.BackBufferHeight / (float)H);
        int w = (int)(W * scale), h = (int)(H * scale);
        return new Rectangle((b.BackBufferWidth - w) / 2, (b.BackBufferHeight - h) / 2, w, h);
    }

    protected override void Update(GameTime gameTime)
    {
        if (!_testDone)
        {
            var state = Environment.GetEnvironmentVariable("VN_LAUNCHER_STATE");
            // "add:<id>" adds that plugin to the selection, "add:off-<id>" turns it off, and
            // "add:update" installs once the update check has found something. It waits 0.5 s and
            // needs a selected project; _testDone is set only when an action fires, so it retries
            // each frame until then.
            if (state != null && state.StartsWith("add:") && Selected is { } sel && gameTime.TotalGameTime.TotalSeconds > 0.5)
            {
                var id = state[4..];
                var pl = _plugins.FirstOrDefault(x => x.Id == id);
                if (pl != null) { AddPlugin(sel, pl); _testDone = true; _page = Page.Plugins; }
                else if (id.StartsWith("off-") && _plugins.FirstOrDefault(x => x.Id == id[4..]) is { } off)
                {
                    SetEnabled(sel, off, false);
                    _testDone = true; _page = Page.Plugins;
                }
                else if (id == "update" && _update != null) { InstallUpdate(); _testDone = true; }
            }
        }
        // Dropped or picked folders are added here, on the game loop.
        AddQueuedProjects();
        // VN_LAUNCHER_ADD holds '|'-separated paths added once; since it shares _testDone, it is
        // skipped if one of the actions above already ran.
        if (!_testDone && Environment.GetEnvironmentVariable("VN_LAUNCHER_ADD") is { } added)
        {
            _testDone = true;
            foreach (var path in added.Split('|')) AddExisting(path);
        }
        var box = Letterbox();
        // Gives the UI the inverse of the letterbox so mouse positions arrive in canvas units:
        // with a box at (0, 60, 1920, 1080), a mouse at (960, 600) maps to (800, 450).
        _ui.Update(p => new Vector2((p.X - box.X) * W / (float)box.Width, (p.Y - box.Y) * H / (float)box.Height),
            IsActive, Window.ClientBounds.Size);
        base.Update(gameTime);
    }

    /// <summary>
    /// Draws the launcher into an off-screen target the size of the letterbox, using a scale
    /// transform so text is rasterised at window resolution, then copies it 1:1 into the centred
    /// box.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        _ui.BeginDraw();
        var box = Letterbox();
        // A minimised or tiny window gives an empty box; the UI frame is still closed so per-frame
        // input state stays paired.
        if (box.Width < 2 || box.Height < 2) { _ui.EndFrame(); base.Draw(gameTime); return; }
        Display.Ensure(GraphicsDevice, ref _frame, box.Width, box.Height);
        // Canvas-to-pixel scale, e.g. a 1920-wide box gives 1.2; drawing and asset sizes both use
        // it.
        _assets.Scale = box.Width / (float)W;
        GraphicsDevice.SetRenderTarget(_frame);
        GraphicsDevice.Clear(Theme.Background);
        _batch.Begin(samplerState: SamplerState.LinearClamp, transformMatrix: Matrix.CreateScale(_assets.Scale));
        _ui.Batch = _batch;
        DrawLauncher();
        _batch.End();
        GraphicsDevice.SetRenderTarget(null);
        // Clearing the back buffer paints the letterbox bars in the theme background.
        GraphicsDevice.Clear(Theme.Background);
        _batch.Begin(samplerState: SamplerState.PointClamp);
        // The target already matches the box size, so this copy doesn't resample and PointClamp
        // keeps it exact.
        _batch.Draw(_frame, box, Color.White);
        _batch.End();
        _ui.EndFrame();
        var shotPath = Environment.GetEnvironmentVariable("VN_LAUNCHER_SHOT");
        // Screenshot mode saves the rendered frame as PNG after 1 s (4 s for "add:" states, to
        // give those actions time) and then exits.
        if (shotPath != null && gameTime.TotalGameTime.TotalSeconds > (Environment.GetEnvironmentVariable("VN_LAUNCHER_STATE")?.StartsWith("add:") == true ? 4 : 1))
        {
            using (var file = File.Create(shotPath)) _frame.SaveAsPng(file, _frame.Width, _frame.Height);
            Exit();
        }
        base.Draw(gameTime);
    }

    // Each modal is drawn dimmed and blocks hover and clicks on what is behind it.
    private static readonly Rectangle ModalRect = new(480, 305, 640, 290);

    /// <summary>
    /// First line is "dark" or "light", followed by "accent=" and "background=" lines, as written
    /// by SavePrefs.
    /// </summary>
    private static string LauncherPrefs => Brand.DataFolder(Environment.SpecialFolder.ApplicationData, "launcher-theme.txt");

    /// <summary>
    /// Applies the saved preferences, then environment overrides for accent, background and mode,
    /// and finally ApplyMode so the theme is set before the first frame. A missing or unreadable
    /// file keeps the defaults.
    /// </summary>
    private void LoadMode()
    {
        try
        {
            if (File.Exists(LauncherPrefs))
            {
                var lines = File.ReadAllLines(LauncherPrefs);
                // Anything other than exactly "light" on the first line means dark.
                _dark = lines.FirstOrDefault()?.Trim() != "light";
                ReadPrefs(lines);
            }
        }
        catch { }
        if (Environment.GetEnvironmentVariable("VN_LAUNCHER_ACCENT") is { } ac) _accent = ac;
        if (Environment.GetEnvironmentVariable("VN_LAUNCHER_BG") is { } bg) _background = bg;
        // Test override, applied after the preferences file is read.
        if (Environment.GetEnvironmentVariable("VN_LAUNCHER_MODE") is { } mode) _dark = mode != "light";
        ApplyMode();
    }

    /// <summary>
    /// Flips the mode, recolours the theme at once and saves it.
    /// </summary>
    private void ToggleMode()
    {
        _dark = !_dark;
        ApplyMode();
        SavePrefs();
    }

    /// <summary>
    /// Writes every Theme colour for the current mode into the shared Theme fields, then replaces
    /// Accent and AccentHover with the chosen accent.
    /// </summary>
    private void ApplyMode()
    {
        if (_dark)
        {
            Theme.Background = new Color(32, 32, 32);
            Theme.Sidebar = new Color(39, 39, 39);
            Theme.SurfaceHover = new Color(55, 55, 55);
            Theme.Text = new Color(228, 228, 228);
            Theme.Dim = new Color(150, 150, 150);
            Theme.Accent = new Color(96, 156, 212);
            Theme.AccentHover = new Color(120, 176, 226);
            Theme.Danger = new Color(214, 112, 104);
            Theme.Success = new Color(120, 180, 130);
        }
        else
        {
            Theme.Background = new Color(243, 243, 243);
            Theme.Sidebar = new Color(235, 235, 235);
            Theme.SurfaceHover = new Color(214, 214, 214);
            Theme.Text = new Color(32, 32, 32);
            Theme.Dim = new Color(110, 110, 110);
            Theme.Accent = new Color(0, 95, 184);
            Theme.AccentHover = new Color(0, 84, 166);
            Theme.Danger = new Color(176, 46, 36);
            Theme.Success = new Color(38, 120, 60);
        }
        // An unknown name yields the default tuple with a null Name, which keeps the base colours.
        var picked = Accents.FirstOrDefault(a => a.Name == _accent);
        // Blue's colours equal the base Accent values above, so it keeps the hand-picked hover
        // colours too.
        if (picked.Name != null && picked.Name != "Blue")
        {
            Theme.Accent = _dark ? picked.Dark : picked.Light;
            // Dark mode lightens the hover 15% toward white and light mode darkens it 10% toward
            // black; Teal in dark mode (86,172,164) gives a hover of about (111,184,178).
            Theme.AccentHover = _dark ? Color.Lerp(Theme.Accent, Color.White, 0.15f) : Color.Lerp(Theme.Accent, Color.Black, 0.1f);
        }
    }

    /// <summary>
    /// Draws one page plus at most one modal on top. The Plugins page needs a selected project and
    /// otherwise falls back to the main page; modals are drawn last so they cover the page.
    /// </summary>
    private void DrawLauncher()
    {
        _ui.Modal = _typing != null || _confirmDelete != null ? ModalRect : null;
        DrawBackground();
        DrawSidebar();
        if (_page == Page.Plugins && Selected is { } plProj) DrawPluginsPage(plProj);
        else if (_page == Page.Preferences) DrawPreferencesPage();
        else DrawMain();
        if (_typing != null && _typingLanguage) DrawLanguageModal();
        else if (_typing != null) DrawNewProjectModal();
        else if (_confirmDelete != null) DrawDeleteModal();
    }

    /// <summary>Text that acts like a button.</summary>
    private bool Link(string text, float x, float y, float size, Color? color = null, bool enabled = true)
    {
        // The hit box is the measured text padded 4 px on each side and 1.3× the font size tall.
        var m = _ui.Measure(text, size);
        var rect = new Rectangle((int)x - 4, (int)y, (int)m.X + 8, (int)(size * 1.3f));
        var hover = enabled && _ui.Hover(rect);
        // Disabled links draw at half-strength dim and never hover; a hovered link takes the
        // accent colour, otherwise the given colour or the text colour.
        var c = enabled ? (hover ? Theme.Accent : color ?? Theme.Text) : Theme.Dim * 0.5f;
        _ui.Text(text, new Vector2(x, y), size, c);
        // ClickUsed lets only the first control under the mouse react to a click in a frame, so
        // overlapping controls and clicks behind a row don't both fire.
        if (hover && _ui.Clicked && !_ui.ClickUsed) { _ui.ClickUsed = true; return true; }
        return false;
    }

    /// <summary>
    /// Bold 22-point title with a faint rule 36 px below it.
    /// </summary>
    private void Heading(string text, float x, float y, float width)
    {
        _ui.Text(text, new Vector2(x, y), 22, Theme.Text, true);
        _ui.Rect(new Rectangle((int)x, (int)y + 36, (int)width, 1), Theme.Dim, 0.3f);
    }

    /// <summary>
    /// Width of the sidebar in canvas units; every page's content starts 50 px to its right.
    /// </summary>
    private const int SideW = 500;
    private enum Page { Project, Plugins, Preferences }
    /// <summary>
    /// Defaults to Project, the first enum value.
    /// </summary>
    private Page _page;
    /// <summary>
    /// Index of the first plugin row shown on the plugins page.
    /// </summary>
    private int _pluginScroll;
    /// <summary>
    /// Full path of the chosen background image, or null for a plain background; the next two
    /// fields cache the texture loaded from it.
    /// </summary>
    private string? _background;
    private string? _bgTexPath;
    private Texture2D? _bgTex;

    /// <summary>
    /// Draws the project list (own projects, then samples after a gap), the Refresh and Preferences
    /// links at the top, and the create/add links at the bottom.
    /// </summary>
    private void DrawSidebar()
    {
        // The sidebar becomes slightly see-through when a background image is in use.
        _ui.Rect(new Rectangle(0, 0, SideW, H), Theme.Sidebar, HasBackground ? 0.72f : 1f);
        _ui.Rect(new Rectangle(SideW, 0, 1, H), Theme.Dim, 0.3f);
        _ui.Text("Projects", new Vector2(40, 40), 32, Theme.Text, true);
        // Refreshing by the selected path keeps the same project selected even if the list order
        // changes.
        if (Link("Refresh", 390, 52, 19, Theme.Dim)) Refresh(Selected?.Path);
        _ui.Rect(new Rectangle(40, 96, 420, 1), Theme.Dim, 0.35f);
        var y = 116;
        var mine = _projects.Where(p => !p.IsSample).ToList();
        var samples = _projects.Where(p => p.IsSample).ToList();
        if (mine.Count == 0) { _ui.Text("No projects yet.", new Vector2(44, y + 4), 24, Theme.Dim); y += 40; }
        foreach (var p in mine) y = ProjectRow(p, y);
        if (samples.Count > 0)
        {
            y += 20;
            foreach (var p in samples) y = ProjectRow(p, y);
        }
        _ui.Rect(new Rectangle(40, 824, 420, 1), Theme.Dim, 0.35f);
        // Opens the new-project modal with empty text.
        if (Link("+ Create New Project", 44, 840, 22))
        {
            (_typing, _typingLanguage) = ("", false);
        }
        // Placed after the Create link's measured width; disabled while a picker dialog is open.
        if (Link(_picking ? "Choosing..." : "Add Existing", 44 + _ui.Measure("+ Create New Project", 22).X + 30, 842, 19, Theme.Dim, !_picking))
            PickFolder();
        // Up beside Refresh: the bottom row has no room for it after the two links there.
        if (Link("Preferences", 360 - _ui.Measure("Preferences", 19).X, 52, 19, _page == Page.Preferences ? Theme.Accent : Theme.Dim))
            _page = _page == Page.Preferences ? Page.Project : Page.Preferences;
    }

    /// <summary>
    /// Draws one 38 px row and returns the y for the next one, 40 px below. Clicking selects the
    /// project; it leaves the Preferences page but stays on the Plugins page, so that page switches
    /// to the newly picked project.
    /// </summary>
    private int ProjectRow(ProjectEntry p, int y)
    {
        // Rows past y 770 are skipped so the list stops above the bottom links at 824.
        if (y > 770) return y; // the list is full; later rows aren't drawn
        var rect = new Rectangle(36, y, 428, 38);
        var sel = _projects.IndexOf(p) == _selected;
        var hover = _ui.Hover(rect);
        if (sel) _ui.Round(rect, Theme.SurfaceHover);
        else if (hover) _ui.Round(rect, Theme.SurfaceHover, 0.5f);
        if (ProjectIcon(p) != null)
            DrawIcon(p, new Rectangle(rect.X + 12, rect.Y + 9, 20, 20), p.IsSample ? 0.85f : 1f);
        // If any project has an icon, every name is indented to the same spot so names line up.
        var indent = _projects.Any(q => ProjectIcon(q) != null) ? 42 : 14;
        _ui.Text(DisplayName(p), new Vector2(rect.X + indent, rect.Y + 7), 22, p.IsSample ? Theme.Dim : Theme.Text);
        if (hover && _ui.Clicked && !_ui.ClickUsed)
        {
            _ui.ClickUsed = true;
            _selected = _projects.IndexOf(p);
            if (_page == Page.Preferences) _page = Page.Project;
        }
        return y + 40;
    }

    /// <summary>Samples carry a "(sample)" suffix so the launcher can tell them apart; shown, it reads as noise.</summary>
    private static string DisplayName(ProjectEntry p) =>
        p.IsSample ? p.Name.Replace(" (sample)", "") : p.Name;

    /// <summary>
    /// Two columns: with x = 550 and right = 1550, col = (1550 − 550 − 50) / 2 = 475 and the second
    /// column starts at 1075. Left are folder links, right are files to edit, then actions, the
    /// log, the version line and Launch.
    /// </summary>
    private void DrawMain()
    {
        int x = SideW + 50, right = W - 50, col = (right - x - 50) / 2, col2 = x + col + 50;
        var p = Selected;
        if (p == null) { _ui.Text("Create a project to get started.", new Vector2(x, 50), 28, Theme.Dim); return; }
        var hasIcon = ProjectIcon(p) != null;
        if (hasIcon) DrawIcon(p, new Rectangle(x, 46, 28, 28));
        _ui.Text(DisplayName(p), new Vector2(x + (hasIcon ? 42 : 0), 40), 32, Theme.Text, true);
        // Samples, linked folders and projects inside ProjectsDir each get their own label.
        var kind = p.IsSample ? "Sample Project" : p.Linked ? "Linked Project" : "Active Project";
        _ui.Text(kind, new Vector2(right - _ui.Measure(kind, 19).X, 56), 19, Theme.Dim);
        _ui.Rect(new Rectangle(x, 96, right - x, 1), Theme.Dim, 0.35f);
        var top = 124f;
        Heading("Open Folder", x, top, col);
        Heading("Edit File", col2, top, col);
        top += 54;
        var y = top;
        // "game" opens the project root; the rest open the subfolder of the same name.
        foreach (var (label, sub) in new[] { ("game", ""), ("scripts", "scripts"), ("images", "images"), ("audio", "audio"), ("data", "data"), ("downloads", "downloads") })
        {
            if (Link(label, x + 4, y, 22)) Open(sub == "" ? p.Path : Path.Combine(p.Path, sub));
            y += 32;
        }
        var y2 = top;
        // Up to four .vns or .rpy files in scripts, sorted by path and compared case-sensitively;
        // a missing scripts folder gives none.
        var editable = Directory.Exists(Path.Combine(p.Path, "scripts")) ? Directory.GetFiles(Path.Combine(p.Path, "scripts")).Where(f => f.EndsWith(".vns") || f.EndsWith(".rpy")).OrderBy(f => f).Take(4).ToList() : new List<string>();
        foreach (var f in editable)
        {
            if (Link(Path.GetFileName(f), col2 + 4, y2, 22)) OpenFile(f);
            y2 += 32;
        }
        if (Link("game.yaml", col2 + 4, y2, 22)) OpenFile(Path.Combine(p.Path, "game.yaml"));
        y2 += 32;
        if (Link("All script files", col2 + 4, y2, 22)) Open(Path.Combine(p.Path, "scripts"));
        y2 += 32;
        // Actions start below whichever column ran longer.
        top = Math.Max(y, y2) + 24;
        Heading("Actions", x, top, right - x);
        y = top + 54;
        if (Link("Check Script (errors)", x + 4, y, 22)) Check(p);
        if (Link(_busy ? "Building..." : "Build Downloads", col2 + 4, y, 22, enabled: !_busy)) Build(p);
        y += 32;
        if (Link("Documentation", x + 4, y, 22)) Open(EngineFolder("docs"));
        // The plugin list is rescanned (and new zips unpacked) before the page opens.
        if (Link("Plugins", x + 4 + _ui.Measure("Documentation", 22).X + 40, y, 22)) { LoadPlugins(); _page = Page.Plugins; }
        // Linked projects only come off the list; projects inside ProjectsDir can be deleted;
        // samples get neither.
        if (p.Linked) { if (Link("Remove from List", col2 + 4, y, 22)) RemoveFromList(p); }
        else if (!p.IsSample) { if (Link("Delete Project", col2 + 4, y, 22, Theme.Danger * 0.9f)) _confirmDelete = p; }
        y += 32;
        if (Link("Generate Translations", col2 + 4, y, 22)) { _typing = ""; _typingLanguage = true; }
        // Tells where the current icon is, or how to add one, and opens the project folder.
        if (Link("Project Icon", x + 4, y, 22))
        {
            var iconFile = IconFile(p.Path);
            Say(iconFile != null
                ? "Icon: " + Path.GetRelativePath(p.Path, iconFile) + ". Replace it, or put a square icon.png (256x256) in the project folder."
                : "Put a square icon.png (256x256) in the project folder and it shows here and in the list.");
            Open(p.Path);
        }
        // The log fills whatever room is left below the actions, down to y 800.
        DrawOutput(x, right, (int)y + 58);
        _ui.Rect(new Rectangle(x, 820, right - x, 1), Theme.Dim, 0.35f);
        DrawVersion(x);
        var lbl = "Launch Project";
        if (Link(lbl, right - _ui.Measure(lbl, 28).X, 840, 28, Theme.Accent)) Launch(p);
    }

    /// <summary>
    /// Draws the shared log newest-at-bottom in the area from top down to y 800. Lines are wrapped
    /// to the width, the mouse wheel scrolls while over the area, and each line's colour depends on
    /// words in it.
    /// </summary>
    private void DrawOutput(int x, int right, int top)
    {
        var log = new Rectangle(x, top, right - x, 0);
        log.Height = 800 - log.Y;
        // Less than 30 px isn't enough for a line, so nothing is drawn.
        if (log.Height < 30) return;
        _ui.Rect(new Rectangle(log.X, log.Y - 14, log.Width, 1), Theme.Dim, 0.2f);
        List<string> lines;
        // Wrapping happens under the lock into a local list, so drawing doesn't hold the lock and
        // background writers aren't blocked.
        lock (_output) lines = _output.SelectMany(l => _ui.Wrap(l, 17, log.Width, true)).ToList();
        // Scroll is clamped between 0 (newest line at the bottom) and the index of the first line.
        _scroll = Math.Clamp(_scroll + (_ui.Hover(log) ? _ui.Wheel : 0), 0, Math.Max(0, lines.Count - 1));
        var ly = log.Bottom - 24f;
        // Walks backwards from the newest visible line, 25 px per line, stopping once the next
        // line would start above the area.
        for (int i = lines.Count - 1 - _scroll; i >= 0 && ly > log.Y - 4; ly -= 25, i--)
        {
            var line = lines[i];
            // Success words turn a line green and problem words red; because "Couldn't" and
            // "failed" are checked only after the success tests, a line with both gets the success
            // colour.
            var color = line.Contains("no errors") || line.StartsWith("Done") || line.StartsWith("Created") || line.StartsWith("Added") ? Theme.Success
                : line.Contains("problem") || line.Contains("failed") || line.StartsWith("Couldn't") ? Theme.Danger
                : Theme.Dim;
            _ui.Mono(line, new Vector2(log.X, ly), 17, color);
        }
    }

    private void OpenFile(string file)
    {
        // Opens the file with its default app; if the shell can't, the containing folder is opened
        // instead.
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
        catch { Open(Path.GetDirectoryName(file)!); }
    }

    private void ModalFrame(string title)
    {
        // Dims the whole canvas, more strongly in dark mode, before drawing the dialog box.
        _ui.Rect(new Rectangle(0, 0, W, H), Color.Black, _dark ? 0.55f : 0.3f);
        var m = ModalRect;
        _ui.Rect(m, Theme.Sidebar);
        _ui.Border(m, Theme.Dim * 0.4f);
        _ui.Text(title, new Vector2(m.X + 40, m.Y + 34), 26, Theme.Text, true);
        _ui.Rect(new Rectangle(m.X + 40, m.Y + 80, m.Width - 80, 1), Theme.Dim, 0.35f);
    }

    /// <summary>
    /// Create stays disabled on blank text; Enter in OnText does the same thing as the Create link.
    /// </summary>
    private void DrawNewProjectModal()
    {
        var m = ModalRect;
        ModalFrame("Create New Project");
        _ui.Text("Project name:", new Vector2(m.X + 40, m.Y + 104), 21, Theme.Dim);
        var field = new Rectangle(m.X + 40, m.Y + 140, m.Width - 80, 48);
        _ui.Rect(field, Theme.Background);
        _ui.Border(field, Theme.Dim * 0.4f);
        _ui.Rect(new Rectangle(field.X, field.Bottom - 2, field.Width, 2), Theme.Accent);
        var caret = (int)(DateTime.Now.TimeOfDay.TotalSeconds * 2) % 2 == 0 ? "|" : "";
        _ui.Text((_typing ?? "") + caret, new Vector2(field.X + 12, field.Y + 10), 23, Theme.Text, false);
        var actions = m.Bottom - 62;
        if (Link("Create",
            m.Right - 40 - _ui.Measure("Create", 25).X, actions, 25, Theme.Accent,
            !string.IsNullOrWhiteSpace(_typing))) CreateProject();
        if (Link("Cancel",
            m.Right - 180 - _ui.Measure("Cancel", 25).X, actions, 25, Theme.Dim)) _typing = null;
    }

    private void DrawDeleteModal()
    {
        // Only called while _confirmDelete is set, so the non-null assertion holds.
        var p = _confirmDelete!;
        var m = ModalRect;
        ModalFrame("Delete \"" + DisplayName(p) + "\"?");
        float ty = m.Y + 108;
        foreach (var line in _ui.Wrap(
            "The project folder will be moved to the " + TrashName + ". You can restore it from there if you change your mind.", 21, m.Width - 80))
        {
            _ui.Text(line, new Vector2(m.X + 40, ty), 21, Theme.Text);
            ty += 30;
        }
        var actions = m.Bottom - 62;
        // Delete calls DeleteProject, which also clears the modal.
        if (Link("Delete", m.Right - 40 - _ui.Measure("Delete", 25).X, actions, 25, Theme.Danger)) DeleteProject(p);
        if (Link("Cancel", m.Right - 180 - _ui.Measure("Cancel", 25).X, actions, 25, Theme.Dim)) _confirmDelete = null;
    }

    /// <summary>
    /// Windows calls it the Recycle Bin; other platforms use Trash in these messages.
    /// </summary>
    private static string TrashName => OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";

    /// <summary>An engine folder, whether the install is flat or a dev build with nested bin dirs.</summary>
    private string EngineFolder(string name)
    {
        // The install layout puts the folder right beside the launcher.
        var direct = Path.Combine(_engineDir, name);
        if (Directory.Exists(direct)) return direct;
        var dir = new DirectoryInfo(_engineDir);
        // Otherwise checks the engine folder and up to five parents for a folder with this name
        // next to CVNEngine.sln; from repo/Player/bin/Debug/net8.0 it finds repo/samples when repo
        // holds the solution.
        for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, name)) && File.Exists(Path.Combine(dir.FullName, "CVNEngine.sln")))
                return Path.Combine(dir.FullName, name);
        // Falls back to the direct path even when it doesn't exist; callers check
        // Directory.Exists.
        return direct;
    }

    /// <summary>Packages the user unzipped. Tests repoint this with VN_USER_PLUGINS.</summary>
    private static string UserPluginsDir => Environment.GetEnvironmentVariable("VN_USER_PLUGINS")
        ?? Brand.DocumentsFolder("Plugins");

    /// <summary>Backgrounds the user dropped in. Bundled ones live in the engine folder.</summary>
    private static string UserBackgroundsDir => Environment.GetEnvironmentVariable("VN_USER_BACKGROUNDS")
        ?? Brand.DocumentsFolder("Backgrounds");

    /// <summary>Plugins that come with the engine, and any zipped package the user unzipped into their plugins folder.</summary>
    private void LoadPlugins()
    {
        // Unpacks dropped zips, then reads bundled plugins before the user's, so on an id clash
        // the bundled one wins and the user copy is skipped.
        var list = new List<PluginEntry>();
        // Reads each subfolder's plugin.yaml as flat "key: value" lines, not as full YAML; folders
        // without one are skipped.
        void From(string root, bool bundled)
        {
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root).OrderBy(x => x))
            {
                var yaml = Path.Combine(dir, "plugin.yaml");
                if (!File.Exists(yaml)) continue;
                var v = new Dictionary<string, string>();
                foreach (var raw in File.ReadAllLines(yaml))
                {
                    var colon = raw.IndexOf(':');
                    // Lines with no colon or a leading colon are ignored; a repeated key keeps its
                    // last value.
                    if (colon <= 0) continue;
                    var val = raw[(colon + 1)..].Trim();
                    // Surrounding quotes are removed only when the value has exactly two quotes,
                    // one at each end: "Weather FX" in quotes becomes Weather FX, but a value with
                    // quotes inside it is kept as written.
                    if (val.Length >= 2 && val[0] == '"' && val[^1] == '"' && val.Count(ch => ch == '"') == 2) val = val[1..^1];
                    v[raw[..colon].Trim()] = val;
                }
                var id = Path.GetFileName(dir);
                if (list.Any(p => p.Id == id)) continue;
                list.Add(new PluginEntry(id, v.GetValueOrDefault("name", id), v.GetValueOrDefault("version", ""),
                    v.GetValueOrDefault("author", ""), v.GetValueOrDefault("description", ""), v.GetValueOrDefault("usage", ""), dir, bundled));
            }
        }
        UnpackZips(UserPluginsDir);
        From(EngineFolder("plugins"), bundled: true);
        From(UserPluginsDir, bundled: false);
        _plugins = list;
    }

    /// <summary>Marker folder is the only thing that says a plugin is in a project.</summary>
    private static string MarkerDir(ProjectEntry p, PluginEntry pl) => Path.Combine(p.Path, "code", "plugins", pl.Id);
    /// <summary>Where turning a plugin off keeps it, so turning it back on loses nothing.</summary>
    private static string DisabledDir(ProjectEntry p, PluginEntry pl) => Path.Combine(p.Path, "plugins-off", pl.Id);
    /// <summary>
    /// Only the plugin.yaml marker counts; code copied without it doesn't show as installed.
    /// </summary>
    private static bool IsInstalled(ProjectEntry p, PluginEntry pl) => File.Exists(Path.Combine(MarkerDir(p, pl), "plugin.yaml"));
    /// <summary>
    /// A turned-off plugin keeps its marker under plugins-off/&lt;id&gt;/code.
    /// </summary>
    private static bool IsDisabled(ProjectEntry p, PluginEntry pl) => File.Exists(Path.Combine(DisabledDir(p, pl), "code", "plugin.yaml"));

    /// <summary>The version the project's copy was added at. Empty if its plugin.yaml is missing or has no version line.</summary>
    private static string ProjectVersion(ProjectEntry p, PluginEntry pl)
    {
        // Reads the project's own copy, from the turned-off location when the plugin is off.
        var file = Path.Combine(IsDisabled(p, pl) ? Path.Combine(DisabledDir(p, pl), "code") : MarkerDir(p, pl), "plugin.yaml");
        if (!File.Exists(file)) return "";
        foreach (var raw in File.ReadAllLines(file))
            if (raw.StartsWith("version:")) return raw[8..].Trim().Trim('"');
        return "";
    }

    /// <summary>
    /// Version.TryParse needs at least major.minor, so a bare number gets ".0": "2" against "1.5"
    /// compares 2.0 with 1.5 and is newer. If either side won't parse, the answer is false and no
    /// update is offered.
    /// </summary>
    private static bool Newer(string available, string current)
    {
        if (Version.TryParse(available.Contains('.') ? available : available + ".0", out var a)
            && Version.TryParse(current.Contains('.') ? current : current + ".0", out var b))
            return a > b;
        return false;
    }

    /// <summary>
    /// Moves a plugin's two folders between the project and plugins-off/&lt;id&gt;:
    /// code/plugins/&lt;id&gt; and plugins-off/&lt;id&gt;/code, plus scripts/plugins/&lt;id&gt; and
    /// plugins-off/&lt;id&gt;/scripts. The direction depends on on; a side whose source folder is
    /// missing is skipped.
    /// </summary>
    private void SetEnabled(ProjectEntry p, PluginEntry pl, bool on)
    {
        try
        {
            var keep = DisabledDir(p, pl);
            var pairs = new[] { (Code: MarkerDir(p, pl), Disabled: Path.Combine(keep, "code")), (Code: Path.Combine(p.Path, "scripts", "plugins", pl.Id), Disabled: Path.Combine(keep, "scripts")) };
            foreach (var (code, disabled) in pairs)
            {
                var (from, to) = on ? (disabled, code) : (code, disabled);
                if (!Directory.Exists(from)) continue;
                // Directory.Move fails if the target exists, so any existing target is deleted
                // first.
                if (Directory.Exists(to)) Directory.Delete(to, true);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                Directory.Move(from, to);
            }
            // After turning back on, the emptied plugins-off/<id> folder is removed.
            if (on && Directory.Exists(keep)) Directory.Delete(keep, true);
            Say(on ? $"Turned {pl.Name} back on in {DisplayName(p)}." : $"Turned {pl.Name} off in {DisplayName(p)} (its files are kept).");
        }
        catch (Exception ex) { Say("Couldn't change " + pl.Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Adding always starts clean: installed code, scripts and any turned-off copy are deleted
    /// first, so adding again also updates and turns the plugin back on. Then code, marker,
    /// scripts, the plugin's plugins folder and its resource folders are copied in.
    /// </summary>
    private void AddPlugin(ProjectEntry p, PluginEntry pl)
    {
        try
        {
            foreach (var d in new[] { MarkerDir(p, pl), Path.Combine(p.Path, "scripts", "plugins", pl.Id), DisabledDir(p, pl) }) if (Directory.Exists(d)) Directory.Delete(d, true);
            // Updating: adding again replaces, so copy code fresh.
            CopyDir(Path.Combine(pl.Dir, "code"), MarkerDir(p, pl));
            // plugin.yaml is the installed marker. It is copied after the code, so an add that
            // fails partway doesn't show as installed. A package with no code/ still gets the folder.
            Directory.CreateDirectory(MarkerDir(p, pl));
            // Overwrites any existing marker; the version in it is what ProjectVersion reports.
            File.Copy(Path.Combine(pl.Dir, "plugin.yaml"), Path.Combine(MarkerDir(p, pl), "plugin.yaml"), true);
            CopyDir(Path.Combine(pl.Dir, "scripts"), Path.Combine(p.Path, "scripts", "plugins", pl.Id));
            // Merged into the project's shared plugins folder, overwriting same-named files.
            CopyDir(Path.Combine(pl.Dir, "plugins"), Path.Combine(p.Path, "plugins"));
            // Resource folders are merged into the project's own folders, overwriting files with
            // the same relative path; missing folders in the package are skipped by CopyDir.
            foreach (var res in new[] { "images", "audio", "data", "gui" }) CopyDir(Path.Combine(pl.Dir, res), Path.Combine(p.Path, res));
            Say($"Added {pl.Name} to {DisplayName(p)}.");
            if (pl.Usage != "") Say("  Use it like: " + pl.Usage);
        }
        catch (Exception ex) { Say("Couldn't add " + pl.Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Everything goes to the system trash rather than being deleted: the installed code, its
    /// scripts folder and any turned-off copy.
    /// </summary>
    private void RemovePlugin(ProjectEntry p, PluginEntry pl)
    {
        try
        {
            foreach (var d in new[] { MarkerDir(p, pl), Path.Combine(p.Path, "scripts", "plugins", pl.Id), DisabledDir(p, pl) }) if (Directory.Exists(d)) Trash.MoveToTrash(d);
            // Files the plugin put in the project's plugins folder go too, matched by name.
            var plugins = Path.Combine(pl.Dir, "plugins");
            // Only top-level files of the package's plugins folder are matched, by file name only.
            if (Directory.Exists(plugins)) foreach (var file in Directory.GetFiles(plugins))
            {
                var copy = Path.Combine(p.Path, "plugins", Path.GetFileName(file));
                if (File.Exists(copy)) Trash.MoveToTrash(copy);
            }
            Say($"Removed {pl.Name} from {DisplayName(p)} (moved to the {TrashName}).");
        }
        catch (Exception ex) { Say("Couldn't remove " + pl.Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Copies every file below from into the same relative place under to, overwriting; a missing
    /// source does nothing, and only folders that hold files are recreated.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, true);
        }
    }

    /// <summary>
    /// Lists every known plugin with its state in the selected project and buttons to add, remove,
    /// turn off/on or update, then the Get More section, the log and the back bar. Samples show a
    /// notice instead of buttons.
    /// </summary>
    private void DrawPluginsPage(ProjectEntry p)
    {
        int x = SideW + 50, right = W - 50;
        var isSample = p.IsSample;
        _ui.Text("Plugins", new Vector2(x, 40), 32, Theme.Text, true);
        var target = "for " + DisplayName(p);
        _ui.Text(target, new Vector2(right - _ui.Measure(target, 19).X, 56), 19, Theme.Dim);
        _ui.Rect(new Rectangle(x, 96, right - x, 1), Theme.Dim, 0.35f);
        float py = 124;
        Heading("Your Plugins", x, py, right - x);
        py += 54;
        if (_plugins.Count == 0) { _ui.Text("No plugins yet. Get some from the plugin website.", new Vector2(x + 4, py), 22, Theme.Dim); py += 40; }
        const int rowH = 98;
        // Rows may use the space down to y 604, just above the Get More heading at 610.
        var area = new Rectangle(x, (int)py, right - x, 604 - (int)py);
        // Rows that fit are counted with at least one; with the area starting at 178 (426 px) four
        // rows fit, so ten plugins allow scrolling to 6.
        var maxScroll = Math.Max(0, _plugins.Count - Math.Max(1, area.Height / rowH));
        if (_plugins.Count * rowH > area.Height) _ui.Text("scroll for more", new Vector2(right - _ui.Measure("scroll for more", 17).X, 136), 17, Theme.Dim);
        if (_ui.Hover(area)) _pluginScroll = Math.Clamp(_pluginScroll - _ui.Wheel, 0, maxScroll);
        foreach (var pl in _plugins.Skip(_pluginScroll))
        {
            // Stops once a row would pass the area's bottom by more than 8 px.
            if (py + rowH > area.Bottom + 8) break;
            var installed = IsInstalled(p, pl);
            // A plugin counts as off only when it isn't also installed.
            var off = !installed && IsDisabled(p, pl);
            _ui.Text(pl.Name, new Vector2(x + 4, py), 24, off ? Theme.Dim : Theme.Text);
            var version = installed || off ? ProjectVersion(p, pl) : "";
            // Empty parts are dropped before joining, so no stray separators appear.
            var meta = string.Join("  ·  ", new[] { pl.Version != "" ? "v" + pl.Version : "", pl.Author, pl.Bundled ? "comes with CVNEngine+" : "" }.Where(s => s != ""));
            _ui.Text(meta, new Vector2(x + 14 + _ui.Measure(pl.Name, 24).X, py + 4), 18, Theme.Dim);
            // Only the first wrapped line of the description is shown.
            var desc = _ui.Wrap(pl.Description, 20, right - x - 20).FirstOrDefault() ?? "";
            _ui.Text(desc, new Vector2(x + 4, py + 34), 20, Theme.Dim);
            if (pl.Usage != "") _ui.Mono(pl.Usage, new Vector2(x + 4, py + 62), 16, Theme.Dim * 0.85f);
            // Right-aligned, so the same button is in the same place in every row.
            float rx = right;
            // Lays buttons out from the right edge leftwards: each one moves rx left by its width,
            // draws there, then leaves a 28 px gap.
            bool Btn(string label, Color? c = null)
            {
                rx -= _ui.Measure(label, 21).X;
                var clicked = Link(label, rx, py + 2, 21, c);
                rx -= 28;
                return clicked;
            }
            if (isSample) _ui.Text("samples can't be changed", new Vector2(right - _ui.Measure("samples can't be changed", 19).X, py + 4), 19, Theme.Dim * 0.7f);
            else if (installed || off)
            {
                // The else-if chain stops at the first clicked button, so the buttons to its left
                // aren't drawn in that frame.
                if (Btn("Remove", Theme.Dim)) RemovePlugin(p, pl);
                else if (Btn(off ? "Turn On" : "Turn Off", Theme.Dim)) SetEnabled(p, pl, off);
                else if (installed && version != "" && Newer(pl.Version, version) && Btn("Update to v" + pl.Version, Theme.Accent)) AddPlugin(p, pl);
                // The status text goes left of whatever buttons were drawn, using the final rx.
                _ui.Text(off ? "Off" : "In project" + (version != "" ? " (v" + version + ")" : ""), new Vector2(rx - _ui.Measure(off ? "Off" : "In project" + (version != "" ? " (v" + version + ")" : ""), 21).X, py + 2), 21, off ? Theme.Dim : Theme.Success);
            }
            else if (Btn("Add to Project", Theme.Accent)) AddPlugin(p, pl);
            py += rowH;
        }
        // Get More always starts at 610, whatever the rows used.
        py = 610;
        Heading("Get More", x, py, right - x);
        // The site link exists only when a URL is configured, and is looked up again on every
        // frame the page draws.
        if (PluginWebsite is { } site)
        {
            if (Link("Plugin Website", x + 4, py + 54, 22, Theme.Accent)) OpenUrl(site);
        }
        else _ui.Text("Plugin Website (coming soon)", new Vector2(x + 4, py + 54), 22, Theme.Dim * 0.7f);
        if (Link("Open Plugins Folder", x + 340, py + 54, 22))
        {
            Directory.CreateDirectory(UserPluginsDir);
            Open(UserPluginsDir);
        }
        // Rescans both plugin folders and unpacks any new zips.
        if (Link("Refresh", x + 640, py + 54, 22)) LoadPlugins();
        _ui.Text("Download a plugin from the website, put the .zip in your plugins folder, and it shows up here.", new Vector2(x + 4, py + 92), 19, Theme.Dim);
        DrawOutput(x, right, (int)py + 130);
        BottomBar(x, right, "Back to Project");
    }

    private void OpenUrl(string url)
    {
        // Only web links are opened.
        if (!url.StartsWith("https://") && !url.StartsWith("http://")) return;
        // With shell execute the URL opens in the default browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Say("Couldn't open the website: " + ex.Message); }
    }

    /// <summary>
    /// Called every frame through DrawBackground and HasBackground, so the texture is cached by
    /// path and reloaded only when _background changes; the old texture is disposed first. A file
    /// that is missing or fails to load is cached as null until a different background is picked.
    /// </summary>
    private Texture2D? BackgroundTexture()
    {
        if (_background == null) return null;
        if (_bgTexPath == _background) return _bgTex;
        _bgTex?.Dispose();
        _bgTex = null;
        _bgTexPath = _background;
        try { if (File.Exists(_background)) _bgTex = Texture2D.FromFile(GraphicsDevice, _background); }
        catch { }
        return _bgTex;
    }

    /// <summary>Backgrounds that ship with the engine, then any the user added.</summary>
    private List<string> BackgroundChoices()
    {
        // Bundled backgrounds come first, then the user's, each sorted by path; extensions are
        // matched case-insensitively.
        var found = new List<string>();
        foreach (var folder in new[] { EngineFolder("launcher-backgrounds"), UserBackgroundsDir })
            if (Directory.Exists(folder))
                found.AddRange(Directory.GetFiles(folder)
                    .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f));
        return found;
    }

    private void SavePrefs()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LauncherPrefs)!);
            // A null background is written as "background=" with nothing after it, which ReadPrefs
            // reads back as null.
            File.WriteAllLines(LauncherPrefs, new[] { _dark ? "dark" : "light", "accent=" + _accent, "background=" + _background });
        }
        catch { }
    }

    private void ReadPrefs(string[] lines)
    {
        foreach (var line in lines)
        {
            // Accent names must match an Accents entry exactly, or Blue is used; an empty
            // background value means none.
            if (line.StartsWith("accent=")) _accent = Accents.Any(a => a.Name == line[7..]) ? line[7..] : "Blue";
            else if (line.StartsWith("background=")) _background = line[11..] is { Length: > 0 } b ? b : null;
        }
    }

    /// <summary>
    /// Mode and accent choices take effect and are saved at once; backgrounds list the first eight
    /// image files found, by path.
    /// </summary>
    private void DrawPreferencesPage()
    {
        int x = SideW + 50, right = W - 50, col = (right - x - 50) / 2, col2 = x + col + 50;
        _ui.Text("Preferences", new Vector2(x, 40), 32, Theme.Text, true);
        _ui.Rect(new Rectangle(x, 96, right - x, 1), Theme.Dim, 0.35f);
        float top = 124;
        Heading("Mode", x, top, col);
        Heading("Accent Colour", col2, top, col);
        // Clicking the mode already in use does nothing.
        if (Link("Dark", x + 4, top + 54, 22, _dark ? Theme.Accent : null) && !_dark) ToggleMode();
        if (Link("Light", x + 4, top + 86, 22, _dark ? null : Theme.Accent) && _dark) ToggleMode();
        float y = top + 54;
        for (int i = 0; i < Accents.Length; i++)
        {
            var (name, dark, light) = Accents[i];
            // Three swatches per row, 160 px apart, rows 32 px apart: entry 4 lands in column 1 of
            // row 1.
            var swatch = new Rectangle(col2 + 4 + i % 3 * 160, (int)y + 7 + i / 3 * 32, 14, 14);
            _ui.Round(swatch, _dark ? dark : light, radius: 2);
            if (Link(name, swatch.X + 24, y + i / 3 * 32, 22, _accent == name ? Theme.Accent : null))
            {
                _accent = name;
                ApplyMode();
                SavePrefs();
            }
        }
        top += 150;
        Heading("Background", x, top, right - x);
        y = top + 54;
        if (Link("None (plain)", x + 4, y, 22, _background == null ? Theme.Accent : null)) { _background = null; SavePrefs(); }
        y += 32;
        foreach (var file in BackgroundChoices().Take(8))
        {
            // Labels turn underscores and hyphens into spaces: night_sky-2.png shows as "night sky
            // 2".
            var label = Path.GetFileNameWithoutExtension(file).Replace('_', ' ').Replace('-', ' ');
            // Selection compares full paths, so the highlighted entry is the exact file saved in
            // preferences.
            if (Link(label, x + 4, y, 22, _background == file ? Theme.Accent : null)) { _background = file; SavePrefs(); }
            y += 32;
        }
        if (Link("Open Backgrounds Folder", col2 + 4, top + 54, 22))
        {
            Directory.CreateDirectory(UserBackgroundsDir);
            Open(UserBackgroundsDir);
        }
        _ui.Text("Put your own .png or .jpg there, then pick it here.", new Vector2(col2 + 4, top + 90), 19, Theme.Dim);
        BottomBar(x, right, "Back to Project");
    }

    private void BottomBar(int x, int right, string back)
    {
        _ui.Rect(new Rectangle(x, 820, right - x, 1), Theme.Dim, 0.35f);
        DrawVersion(x);
        // Returns to the project page from either sub-page.
        if (Link(back, right - _ui.Measure(back, 28).X, 840, 28, Theme.Accent)) _page = Page.Project;
    }

    /// <summary>Solid background first, image over it. A broken file falls back to solid.</summary>
    private void DrawBackground()
    {
        // Draws nothing when no background is set or it failed to load, leaving the cleared
        // background colour.
        var tex = BackgroundTexture();
        if (tex == null) return;
        // Cover the window: draw to whichever edge is tighter and let the rest run off.
        float scale = MathF.Max(W / (float)tex.Width, H / (float)tex.Height);
        // Scaling by the larger ratio covers the canvas: a 1000×1000 image gets max(1.6, 0.9) =
        // 1.6, becomes 1600×1600 and is centred at y −350, so the top and bottom run off.
        int dw = (int)(tex.Width * scale), dh = (int)(tex.Height * scale);
        _batch.Draw(tex, new Rectangle((W - dw) / 2, (H - dh) / 2, dw, dh), Color.White);
        // A shade keeps the text readable over a photo.
        _ui.Rect(new Rectangle(0, 0, W, H), Theme.Background, 0.78f);
    }

    /// <summary>
    /// Loads the texture if needed, so asking also caches it.
    /// </summary>
    private bool HasBackground => BackgroundTexture() != null;

    private void DrawVersion(int x)
    {
        _ui.Text("CVNEngine+ " + EngineVersion, new Vector2(x, 846), 19, Theme.Dim);
        // The update link appears only after the background check has found a newer version, and
        // is disabled while downloading.
        if (_update is { } upd)
        {
            var label = "Update to " + upd.Version;
            if (Link(_downloading ? "Downloading..." : label, x + _ui.Measure("CVNEngine+ " + EngineVersion, 19).X + 30, 846, 19, Theme.Accent, !_downloading))
                InstallUpdate();
        }
    }

    /// <summary>The file a project's icon is, for the launcher and the gameplay window alike. game.yaml "icon" first, then
    /// the convention places, so a project made before that field still works; null if there is none.</summary>
    internal static string? IconFile(string projectDir)
    {
        // A game.yaml icon path is used only when it starts a line at column 0, is non-empty after
        // removing quotes and names an existing file relative to the project; read errors fall
        // through to the fixed names.
        try
        {
            var yaml = Path.Combine(projectDir, "game.yaml");
            if (File.Exists(yaml))
                foreach (var line in File.ReadLines(yaml))
                    if (line.StartsWith("icon:") && line[5..].Trim().Trim('"') is { Length: > 0 } path && File.Exists(Path.Combine(projectDir, path)))
                        return Path.Combine(projectDir, path);
        }
        catch { }
        foreach (var candidate in new[] { "icon.png", "gui/window_icon.png" })
            if (File.Exists(Path.Combine(projectDir, candidate))) return Path.Combine(projectDir, candidate);
        return null;
    }

    /// <summary>
    /// Icon textures keyed by file path, with the file's write time so an edited icon is reloaded.
    /// </summary>
    private readonly Dictionary<string, (DateTime When, Texture2D? Tex)> _icons = new();

    /// <summary>
    /// Checks the icon file's write time on every call (several times per frame per row) and
    /// reloads only when it changed, disposing the previous texture. Failed loads are cached as
    /// null with that time, so a broken file isn't retried until it changes.
    /// </summary>
    private Texture2D? ProjectIcon(ProjectEntry p)
    {
        var file = IconFile(p.Path);
        if (file == null) return null;
        var when = File.GetLastWriteTimeUtc(file);
        if (_icons.TryGetValue(file, out var cached) && cached.When == when) return cached.Tex;
        cached.Tex?.Dispose();
        Texture2D? tex = null;
        try
        {
            tex = Texture2D.FromFile(GraphicsDevice, file);
            // Premultiply the colour by alpha, so transparent edges don't turn into a box once stretched.
            var pixels = new Color[tex.Width * tex.Height];
            tex.GetData(pixels);
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                // Each channel is scaled by alpha/255 with integer division: (255, 128, 0, 128)
                // becomes (128, 64, 0, 128).
                pixels[i] = new Color(c.R * c.A / 255, c.G * c.A / 255, c.B * c.A / 255, c.A);
            }
            tex.SetData(pixels);
        }
        catch { }
        _icons[file] = (when, tex);
        return tex;
    }

    private void DrawIcon(ProjectEntry p, Rectangle r, float alpha = 1f)
    {
        var tex = ProjectIcon(p);
        if (tex != null)
        {
            // Draw only a centred square out of the icon, so a square icon shows its square and anything else is cropped from the middle.
            int s = Math.Min(tex.Width, tex.Height);
            // A 300×200 icon gives s = 200 and source (50, 0, 200, 200), the centred square.
            var src = new Rectangle((tex.Width - s) / 2, (tex.Height - s) / 2, s, s);
            _batch.Draw(tex, r, src, Color.White * alpha);
            return;
        }
    }

    /// <summary>The version the installer wrote. The launcher ships next to it, so it reads the same file.</summary>
    public static readonly string EngineVersion = ReadVersion();
    /// <summary>
    /// Shared clients: a 60-second limit for fetching the feed and a 30-minute limit for the
    /// installer download.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly System.Net.Http.HttpClient BigDownloads = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Reads version.txt beside the executable and accepts it only if Version.TryParse accepts it;
    /// otherwise "0.1.0". This keeps Version.Parse(EngineVersion) in CheckForUpdate from throwing.
    /// </summary>
    private static string ReadVersion()
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "version.txt");
            if (File.Exists(file))
            {
                var v = File.ReadAllText(file).Trim();
                if (v.Length > 0 && Version.TryParse(v, out _)) return v;
            }
        }
        catch { }
        return "0.1.0";
    }

    /// <summary>A configured URL, in this order: env var, the user's launcher.json, launcher.json next to the launcher.</summary>
    private string? ConfigUrl(string key, string env)
    {
        // The environment variable wins when non-empty; %NAME% references in it, or in the JSON
        // value, are expanded.
        var e = Environment.GetEnvironmentVariable(env);
        if (!string.IsNullOrEmpty(e)) return Environment.ExpandEnvironmentVariables(e);
        foreach (var path in new[] { Brand.DataFolder(Environment.SpecialFolder.ApplicationData, "launcher.json"), Path.Combine(_engineDir, "launcher.json") })
        {
            try
            {
                if (!File.Exists(path)) continue;
                // A file that fails to parse, or whose key isn't a string, is skipped in favour of
                // the next one.
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty(key, out var u) && u.GetString() is { Length: > 0 } url)
                    return Environment.ExpandEnvironmentVariables(url);
            }
            catch { }
        }
        return null;
    }

    /// <summary>https always; http only to localhost, so a test can serve a feed.</summary>
    private static bool AllowedUrl(string url) =>
        url.StartsWith("https://") || url.StartsWith("http://localhost") || url.StartsWith("http://127.0.0.1") || IsLocal(url);

    /// <summary>A file the user pointed at, for testing without a server. Only plain paths and file:// are local.</summary>
    private static bool IsLocal(string url) => url.StartsWith("file://") || Path.IsPathRooted(url);

    private static string LocalPath(string url) => url.StartsWith("file://") ? new Uri(url).LocalPath : url;

    /// <summary>A relative download path means "next to the feed", whichever the feed is.</summary>
    private static string Resolve(string feed, string url)
    {
        // Absolute URLs and rooted paths are kept. A relative name is resolved against the feed:
        // for a feed at .../updates/feed.json, "setup.exe" becomes .../updates/setup.exe, and for
        // a local feed it is joined to the feed file's folder.
        if (url.Contains("://") || Path.IsPathRooted(url)) return url;
        if (!IsLocal(feed)) return new Uri(new Uri(feed), url).ToString();
        return Path.Combine(Path.GetDirectoryName(LocalPath(feed))!, url);
    }

    /// <summary>
    /// Sha256 is the expected hex digest that DownloadChecked compares against.
    /// </summary>
    private sealed record UpdateInfo(string Version, string Notes, string Url, string Sha256);
    /// <summary>
    /// Set by the update-check task and read on the game loop; while null no update link is shown.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// True from the start of InstallUpdate's task to its finally block; the cleanup task stops
    /// while it's set.
    /// </summary>
    private volatile bool _downloading;

    /// <summary>feed.json: {"version":"x","notes":"...","windows":{"url":"...","sha256":"..."}}. Silent when there's no feed or it won't load.</summary>
    private void CheckForUpdate()
    {
        // Does nothing without a configured feed; everything after that runs in the background and
        // failures only reach the crash log, not the on-screen log.
        var feed = ConfigUrl("update_feed_url", "VN_UPDATE_FEED");
        if (feed == null) return;
        Task.Run(async () =>
        {
            try
            {
                // Plain http to other hosts is quietly ignored.
                if (!AllowedUrl(feed)) return;
                string body = IsLocal(feed) ? await File.ReadAllTextAsync(LocalPath(feed)) : await Http.GetStringAsync(feed);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var available = root.GetProperty("version").GetString() ?? "";
                // Only a strictly newer, parseable version counts.
                if (!Version.TryParse(available, out var avail) || avail <= Version.Parse(EngineVersion)) return;
                var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";
                // A feed with no entry for this OS ("windows", "mac" or "linux") offers nothing.
                if (!root.TryGetProperty(os, out var dl)) return;
                _update = new UpdateInfo(available,
                    root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "",
                    Resolve(feed, dl.GetProperty("url").GetString() ?? ""), dl.GetProperty("sha256").GetString() ?? "");
                Say($"CVNEngine+ {available} is available. Click \"Update\" at the bottom to install it.");
                if (_update.Notes != "") Say("  " + _update.Notes);
            }
            catch (Exception ex) { CrashLog.Step("update check failed: " + ex.Message); }
        });
    }

    /// <summary>
    /// Update downloads are kept in one folder under the system temp directory.
    /// </summary>
    private static string DownloadsDir => Path.Combine(Path.GetTempPath(), "CVNEngine-downloads");

    /// <summary>On Windows an installer can't remove its own file, so a .exe that has run is clear as soon as it isn't in use. Elsewhere a download the player might not act on stays a week.</summary>
    private void CleanOldDownloads()
    {
        // Two passes, the second a minute later. Files are removed once older than two minutes on
        // Windows or seven days elsewhere, judged by last write time; files still in use fail to
        // delete and are left for next time. Both passes skip while a download is running, and the
        // folder itself goes once empty.
        Task.Run(async () =>
        {
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass > 0) await Task.Delay(TimeSpan.FromMinutes(1));
                try
                {
                    var dir = DownloadsDir;
                    if (!Directory.Exists(dir) || _downloading) continue;
                    var keep = OperatingSystem.IsWindows() ? TimeSpan.FromMinutes(2) : TimeSpan.FromDays(7);
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        if (_downloading) break;
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < keep) continue;
                        try { File.Delete(file); CrashLog.Step("removed old update download " + Path.GetFileName(file)); }
                        catch (Exception) { /* still running, or the player still has it open */ }
                    }
                    if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                }
                catch (Exception) { }
            }
        });
    }

    /// <summary>
    /// Copies a local file or streams a remote one into the downloads folder, then checks its
    /// SHA-256. The hex digest is compared case-insensitively with the trimmed expected value, and
    /// a mismatch deletes the file and throws.
    /// </summary>
    private static async Task<string> DownloadChecked(string url, string sha256, string name)
    {
        // Uses the same rule as the feed: https, localhost, or a local file.
        if (!AllowedUrl(url)) throw new Exception("downloads must use https://");
        var dir = DownloadsDir;
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, name);
        if (IsLocal(url)) File.Copy(LocalPath(url), file, true);
        else
        {
            using var src = await BigDownloads.GetStreamAsync(url);
            using var dst = File.Create(file);
            await src.CopyToAsync(dst);
        }
        string actual;
        using (var f = File.OpenRead(file))
            actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f));
        if (!actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            throw new Exception("the download didn't match its checksum, so it was deleted");
        }
        return file;
    }

    private void InstallUpdate()
    {
        var u = _update;
        // Ignores a second click while a download is in progress or when no update is known.
        if (u == null || _downloading) return;
        _downloading = true;
        Say($"Downloading CVNEngine+ {u.Version}... (about 80 MB, this can take a minute)");
        Task.Run(async () =>
        {
            try
            {
                // The saved file keeps the name from the end of the URL's path or the local path.
                var name = Path.GetFileName(IsLocal(u.Url) ? LocalPath(u.Url) : new Uri(u.Url).LocalPath);
                var file = await DownloadChecked(u.Url, u.Sha256, name);
                // On Windows a downloaded .exe is started through the shell and the launcher
                // exits; anything else is left in the downloads folder, which is then opened.
                if (OperatingSystem.IsWindows() && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    Say("Starting the installer. The launcher will close; your projects are not touched.");
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                    Exit();
                }
                else
                {
                    // No installer on this system yet; stage the file and say where it is.
                    Say("Downloaded to " + file);
                    Open(Path.GetDirectoryName(file)!);
                }
            }
            catch (Exception ex) { Say("Update failed: " + ex.Message); }
            finally { _downloading = false; }
        });
    }

    /// <summary>
    /// Read fresh on each access, so changing launcher.json shows up without a restart.
    /// </summary>
    private string? PluginWebsite => ConfigUrl("plugin_website_url", "VN_PLUGIN_WEBSITE");

    /// <summary>Zipped packages unzip to a folder of the same name, then the zip is handed over so this never runs twice.</summary>
    private static void UnpackZips(string dir)
    {
        // Each zip is extracted into a staging folder, and its plugin root (a top-level
        // plugin.yaml or the first subfolder holding one) replaces <zip name> in this folder. The
        // zip is then moved into "unpacked zips", which GetFiles doesn't search.
        if (!Directory.Exists(dir)) return;
        foreach (var zip in Directory.GetFiles(dir, "*.zip"))
        {
            try
            {
                var dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(zip));
                // Extracting into "<name>.unpacking" keeps a half-extracted package from ever
                // looking like a plugin folder.
                var staging = dest + ".unpacking";
                // A staging folder left from an interrupted run is cleared first.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                    foreach (var entry in archive.Entries)
                    {
                        var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        // Entries whose resolved path would land outside the staging folder, for
                        // example through "../", are skipped.
                        if (!target.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar)) continue; // zip slip
                        // Entries ending in '/' are directories; files get their parent folders
                        // created before extracting.
                        if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, true); }
                    }
                // A zip may hold its files at the top, or inside one folder.
                var root = File.Exists(Path.Combine(staging, "plugin.yaml")) ? staging
                    : Directory.GetDirectories(staging).FirstOrDefault(d => File.Exists(Path.Combine(d, "plugin.yaml")));
                // With no plugin.yaml found, the staging folder is removed and the zip stays where
                // it is, so it is tried again on the next scan.
                if (root == null) { Directory.Delete(staging, true); continue; }
                // An existing plugin folder with the same name is replaced, so dropping a newer
                // zip updates it.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.Move(root, dest);
                // When the root was a subfolder, the rest of the staging folder is still there and
                // is removed.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                var done = Path.Combine(dir, "unpacked zips");
                Directory.CreateDirectory(done);
                // Moving the zip out, overwriting an earlier one with the same name, stops it from
                // being unpacked again; any error leaves the zip in place for the next scan.
                File.Move(zip, Path.Combine(done, Path.GetFileName(zip)), true);
            }
            catch { }
        }
    }
}
