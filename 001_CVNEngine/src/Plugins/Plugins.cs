namespace CVNEngine.Plugins;

using CVNEngine.Data;
using CVNEngine.Runtime;
using CVNEngine.Script;

/// <summary>A registered custom statement, keeping the plugin that owns it.</summary>
public sealed record CommandInfo(string Name, CommandHandler Handler, int MinArgs, int MaxArgs, string Owner);

public sealed record FunctionInfo(string Name, FunctionHandler Handler, string Owner);

/// <summary>
/// What a plugin adds to the engine.
/// </summary>
public sealed class PluginRegistry
{
    public Dictionary<string, CommandInfo> Commands { get; } = new();
    public Dictionary<string, FunctionInfo> Functions { get; } = new();
    public Dictionary<string, object?> Variables { get; } = new();

    public List<Action> OnStart { get; } = new();
    /// <summary>Called with a label's name when the story reaches that label.</summary>
    public List<Action<string>> OnLabel { get; } = new();

    public string CurrentOwner { get; set; } = "engine";

    // ---- what a plugin is allowed to do ----

    /// <summary>Add a new custom statement. Replacing a built-in or another plugin is an error.</summary>
    public void AddCommand(string name, CommandHandler handler, int minArgs = 0, int maxArgs = int.MaxValue)
    {
        // Built-in names are refused before the duplicate check, so a keyword never reaches this
        // table.
        if (Parser.Keywords.Contains(name))
            throw new InvalidOperationException($"'{name}' is a built-in statement and can't be replaced");
        if (Commands.ContainsKey(name))
            throw new InvalidOperationException($"the statement '{name}' was already added by {Commands[name].Owner}");
        // The owner is taken from CurrentOwner at this moment, so it must be set before a plugin
        // registers anything.
        Commands[name] = new CommandInfo(name, handler, minArgs, maxArgs, CurrentOwner);
    }

    public void AddFunction(string name, FunctionHandler handler)
    {
        if (Functions.ContainsKey(name))
            throw new InvalidOperationException($"the function '{name}' was already added by {Functions[name].Owner}");
        Functions[name] = new FunctionInfo(name, handler, CurrentOwner);
    }

    /// <summary>
    /// The two-argument form goes through the same table and duplicate check, and the third
    /// argument is dropped.
    /// </summary>
    public void AddFunction(string name, Func<PluginContext, IReadOnlyList<object>, object?> handler) =>
        AddFunction(name, (c, a, _) => handler(c, a));

    /// <summary>
    /// Declare a new variable the script can read and assign, with its initial value.
    /// </summary>
    public void DeclareVariable(string name, object? initial) => Variables[name] = Values.Normalize(initial);
}

/// <summary>
/// What a handler can see and change: the story's variables, the inventory, and the data files.
/// </summary>
public sealed class PluginContext
{
    public GameState State { get; }
    public Database Database { get; }
    public PluginContext(GameState state, Database database) { State = state; Database = database; }

    public object? Get(string name) => State.Vars.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// A missing or non-numeric variable reads as 0.
    /// </summary>
    public double GetNumber(string name) => Values.TryNumber(Get(name), out var n) ? n : 0;
    public void Set(string name, object? value) => State.Vars[name] = Values.Normalize(value);
    /// <summary>
    /// Builds on GetNumber, so adding 5 to a missing variable stores 5.
    /// </summary>
    public void Add(string name, double delta) => Set(name, GetNumber(name) + delta);

    public int Count(string item) => State.Inventory.TryGetValue(item, out var n) ? n : 0;

    public void GiveItem(string item, int count = 1) => State.Inventory[item] = Count(item) + count;
    public void TakeItem(string item, int count = 1)
    {
        // Taking as many as held or more removes the entry rather than keeping a zero or negative
        // count. Holding 2 and taking 3 leaves none.
        var left = Count(item) - count;
        if (left > 0) State.Inventory[item] = left;
        else State.Inventory.Remove(item);
    }
}

/// <summary>Small helpers for reading handler arguments defensively.</summary>
public static class PluginArgs
{
    public static double Number(this IReadOnlyList<object?> args, int index, double fallback = 0) =>
        index < args.Count && Values.TryNumber(args[index], out var n) ? n : fallback;
    public static int Int(this IReadOnlyList<object?> args, int index, int fallback = 0) =>
        (int)Math.Round(args.Number(index, fallback));
    public static string Text(this IReadOnlyList<object?> args, int index, string fallback = "") =>
        index < args.Count && args[index] != null ? Values.Display(args[index]) : fallback;
}
