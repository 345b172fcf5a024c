/*
 * Holds one node of a screen's UI tree: its element kind, positional args, property map, children
 * and transforms, plus its source position, style and visibility flags. Get, Has and Id read the
 * property map, and ForState picks the property variant that matches the current interaction
 * state.
 */
namespace CVNEngine.Runtime;

using CVNEngine.Plugins;
using CVNEngine.Script;

// A UI (screen/ui) node: an element kind applied to arguments and properties, plus children.
public sealed class UiNode
{
    public string Kind { get; set; } = "";
    public List<object?> Args { get; } = new();
    public Dictionary<string, object?> Props { get; } = new();
    public List<UiNode> Children { get; } = new();
    public List<TransformRef> At { get; } = new();
    public string Path { get; set; } = "";
    public ScreenState? Screen { get; set; }
    public SourcePos? Pos { get; set; }
    public string? Style { get; set; }
    public bool? ShowIf { get; set; }
    public bool Leaving { get; set; }

    /// <summary>
    /// Returns null both for a missing key and for a key stored as null; Has tells the two apart.
    /// </summary>
    public object? Get(string key) => Props.TryGetValue(key, out var v) ? v : null;
    public bool Has(string key) => Props.ContainsKey(key);
    /// <summary>
    /// Only a string id counts; any other value gives null.
    /// </summary>
    public string? Id => Get("id") as string;

    // style sub-properties depend on state: hovered / selected / insensitive variants fall back to the base value
    public object? ForState(string key, bool hover, bool selected, bool insensitive)
    {
        // The first match wins, in this order: selected_insensitive_, insensitive_,
        // selected_hover_ or selected_idle_, selected_, hover_ or idle_, then the bare key. With
        // selected and hover true and only hover_color and color set, ForState("color", ...)
        // returns hover_color.
        if (insensitive)
        {
            if (selected && Props.TryGetValue("selected_insensitive_" + key, out var v)) return v;
            if (Props.TryGetValue("insensitive_" + key, out v)) return v;
        }
        if (selected)
        {
            if (Props.TryGetValue((hover ? "selected_hover_" : "selected_idle_") + key, out var v)) return v;
            if (Props.TryGetValue("selected_" + key, out v)) return v;
        }
        if (Props.TryGetValue((hover ? "hover_" : "idle_") + key, out var b)) return b;
        return Props.TryGetValue(key, out var p) ? p : null;
    }
}
