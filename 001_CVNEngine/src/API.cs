using CVNEngine.Data;
using CVNEngine.Runtime;

namespace CVNEngine;

/// <summary>Brand names and storage locations addressed once, here.</summary>
public static class Brand
{
    public const string Name = "CVNEngine+";
    public const string LongName = "Dallera Visual Novel Engine";

    /// <summary>The bare name of the executable, scripts, and data folders.</summary>
    public const string FileName = "CVNEngine";

    /// <summary>The name this engine was first published under.</summary>
    public const string OldFileName = "VnEngine";

    /// <summary>A folder for data that follows the user between versions, settings, saves, screenshots.
    /// Stays in the old folder when it is already there and the new one is not.</summary>
    public static string DataFolder(
        Environment.SpecialFolder root, params string[] parts) =>
        Pick(Path.Combine(Environment.GetFolderPath(root, Environment.SpecialFolderOption.Create), FileName),
             Path.Combine(Environment.GetFolderPath(root, Environment.SpecialFolderOption.Create), OldFileName),
             parts);

    /// <summary>A folder in Documents, for output a person collects and names. The new name is used
    /// from the first run, unless the old folder is where things already are.</summary>
    public static string DocumentsFolder(string what)
    {
        // DoNotVerify: on Linux a missing ~/Documents would give "", and the folder would land in
        // whatever folder the program was started from.
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        string wanted = Path.Combine(docs, FileName + " " + what);
        string legacy = Path.Combine(docs, OldFileName + " " + what);
        return Directory.Exists(wanted) || !Directory.Exists(legacy) ? wanted : legacy;
    }

    private static string Pick(string newRoot, string oldRoot, string[] parts)
    {
        string newPath = Path.Combine(new[] { newRoot }.Concat(parts).ToArray());
        string oldPath = Path.Combine(new[] { oldRoot }.Concat(parts).ToArray());
        // The old path wins only when it exists and the new one does not.
        return Exists(newPath) || !Exists(oldPath) ? newPath : oldPath;   // from a fresh install, always the new name
    }

    /// <summary>
    /// The parts may name a file, so a file counts as well as a folder.
    /// </summary>
    private static bool Exists(string p) => Directory.Exists(p) || File.Exists(p);
}

/// <summary>The code-first API. From a game's own scripts, this is the whole language.</summary>
public static class Game
{
    // Per thread, so two running windows do not see each other's game. Use outside a game is a bug,
    // and says so, instead of quietly touching somebody else's state.
    [ThreadStatic] private static VnRuntime? _current;
    /// <summary>
    /// This binds only the calling thread, and other threads still throw.
    /// </summary>
    internal static void Bind(VnRuntime rt) => _current = rt;

    public static VnRuntime Runtime =>
        _current ?? throw new InvalidOperationException("no game is running yet");

    public static GameState State => Runtime.State;
    public static Database Database => Runtime.Database;

    // ---- state ----
    public static object? Get(string name) => State.Vars.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// A missing or non-numeric variable reads as 0.
    /// </summary>
    public static double Number(string name) => Values.TryNumber(Get(name), out double n) ? n : 0;
    public static string Text(string name) => Values.Display(Get(name));
    public static bool Flag(string name) => Values.Truthy(Get(name));
    public static void Set(string name, object? value) => State.Vars[name] = Values.Normalize(value);

    /// <summary>
    /// A missing variable starts from 0.
    /// </summary>
    public static void Add(string name, double amount) => Set(name, Number(name) + amount);

    public static int Count(string item) => State.Inventory.TryGetValue(item, out int n) ? n : 0;
    /// <summary>Give an item. Goes through the plugin context.</summary>
    public static void Give(string item, int count = 1) =>
        new CVNEngine.Plugins.PluginContext(State, Database).GiveItem(item, count);
    public static void Take(string item, int count = 1) =>
        new CVNEngine.Plugins.PluginContext(State, Database).TakeItem(item, count);

    // ---- flow ----
    public static void Jump(string label) => throw new JumpSignal(label, call: false);
    public static void Call(string label) => throw new JumpSignal(label, call: true);

    /// <summary>Run engine statements, in either language: <c>show mika happy</c>,
    /// <c>play music "bgm.ogg"</c>, <c>window hide</c>.</summary>
    public static void Do(string lines) => Runtime.Do(lines);

    public static void Show(string image, string? at = null) =>
        Do(at == null ? $"show {image}" : $"show {image} at {at}");
    public static void Hide(string tag) => Do($"hide {tag}");

    /// <summary>
    /// Quotes are escaped so that a name containing one stays a single string.
    /// </summary>
    public static void Play(string channel, string file) =>
        Do($"play {channel} \"{file.Replace("\"", "\\\"")}\"");
    /// <summary>
    /// The invariant culture keeps the decimal point a dot. A fadeout of 0 or less becomes a plain
    /// stop.
    /// </summary>
    public static void Stop(string channel, double fadeout = 0) =>
        Do(fadeout > 0 ? $"stop {channel} fadeout {fadeout.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : $"stop {channel}");

    // ---- screens ----
    public static void ShowScreen(string name, params object?[] args) =>
        Runtime.ShowScreen(name, args.Select(Values.Normalize).ToList(),
            new Dictionary<string, object?>(), null, false, default);
    public static void HideScreen(string name) => Runtime.HideScreen(name, null, default);
    public static bool ScreenShowing(string name) => Runtime.IsScreenShowing(name);

    public static void Notify(string message) => Runtime.Notify(message);

    // ---- randomness, seeded ----
    // The game's own RNG.
    public static double Random()
    {
        ulong x = State.RandomState;
        // The state lives in GameState, so restoring the state also replays the same sequence of
        // numbers.
        x ^= x << 13; x ^= x >> 7; x ^= x << 17;
        State.RandomState = x;
        // x >> 11 keeps the top 53 bits and 9007199254740992 is 2^53, so the result lies in [0, 1)
        // and never reaches 1.
        return (x >> 11) * (1.0 / 9007199254740992.0);
    }

    /// <summary>
    /// Both ends are included. RandInt(1, 6) floors Random() * 6 to 0..5, then adds 1, giving 1..6.
    /// </summary>
    public static int RandInt(int a, int b) => a + (int)Math.Floor(Random() * (b - a + 1));

    /// <summary>
    /// An empty list still reads index 0 and throws.
    /// </summary>
    public static T Choice<T>(IReadOnlyList<T> items) => items[RandInt(0, items.Count - 1)];
}

/// <summary>Thrown to move the script pointer.</summary>
public sealed class JumpSignal(string label, bool call) : Exception("jump to " + label)
{
    public string Label { get; } = label;
    public bool IsCall { get; } = call;
}

/// <summary>C#, for games that want the whole language.</summary>
public abstract class GameCode : CVNEngine.Plugins.IVnPlugin
{
    public virtual string Name => GetType().Name;

    /// <summary>
    /// Engine hooks are added before the subclass's Register, so overrides need not call base.
    /// </summary>
    void CVNEngine.Plugins.IVnPlugin.Register(CVNEngine.Plugins.PluginRegistry registry)
    {
        registry.OnStart.Add(OnStart);
        registry.OnLabel.Add(OnLabel);
        Register(registry);
    }

    public virtual void Register(CVNEngine.Plugins.PluginRegistry registry) { }
    public virtual void OnStart() { }
    public virtual void OnLabel(string label) { }
}
