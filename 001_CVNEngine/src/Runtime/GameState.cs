/*
 * Holds the whole savable state of a play session: position, call stack, variables, inventory,
 * scene sprites, audio channels, screens and dialogue logs. All of it is plain settable properties
 * so System.Text.Json can round-trip it. Serialize writes compact JSON. Deserialize reads it back,
 * passes every loose value through Values.Normalize, and rewrites legacy single-field shapes (At,
 * Background, Music) into the current list and dictionary forms. Clone reuses that same round
 * trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CVNEngine.Runtime;

public sealed class SpriteState
{
    public string Tag { get; set; } = "";
    public List<string> Attributes { get; set; } = [];
    public string Layer { get; set; } = "master";
    public string? ImageTag { get; set; }
    public string? ExpressionFile { get; set; }
    public string? ExpressionKey { get; set; }
    public List<TransformRef> Transforms { get; set; } = [];
    public double Zorder { get; set; }
    public string Event { get; set; } = "show";
    public int Stamp { get; set; }

    // Compatibility: the first implementations of this engine stored one `At`
    // transform directly. Keep that shape understandable when loading old saves.
    public string? At { get; set; }

    /// <summary>
    /// Computed from ImageTag or Tag plus Attributes, so it is left out of the JSON. For example,
    /// ImageTag null, Tag "eileen" and Attributes ["happy"] give "eileen happy", while no
    /// attributes gives just the tag.
    /// </summary>
    [JsonIgnore]
    public string Image => Attributes.Count == 0
        ? ImageTag ?? Tag
        : (ImageTag ?? Tag) + " " + string.Join(' ', Attributes);
}

public sealed class SceneState
{
    public List<SpriteState> Sprites { get; set; } = [];

    // Compatibility: old saves contained a single layer/background and single
    // layer/music. Normalize them into the generic sprites/channels shapes.
    public string? Background { get; set; }
    public string? Music { get; set; }
    public bool MusicLoop { get; set; } = true;
    public Dictionary<string, ChannelPlaying> Channels { get; set; } = [];
}

public sealed class ChannelPlaying
{
    public List<string> Files { get; set; } = [];
    public bool Loop { get; set; }
    public double Volume { get; set; } = 1;
}

public sealed class ScreenState
{
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public List<object?> Args { get; set; } = [];
    public Dictionary<string, object?> Named { get; set; } = new();
    public Dictionary<string, object?> Vars { get; set; } = new();
    public string Layer { get; set; } = "screens";
    public double Zorder { get; set; }
    public bool Called { get; set; }
    public int Stamp { get; set; }
}

/// <summary>
/// Holds the same three position fields as GameState's IpLabel, Ip and IpOffset.
/// </summary>
public sealed class CallFrame
{
    public string ReturnLabel { get; set; } = "";
    public int ReturnIp { get; set; }
    public int ReturnOffset { get; set; }
}

public sealed class LogEntry
{
    public string? Speaker { get; set; }
    public string Text { get; set; } = "";
    public string? Color { get; set; }
}

public sealed class GameState
{
    public const int MaxLog = 250;
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public int Ip { get; set; }
    public int IpOffset { get; set; }
    public string IpLabel { get; set; } = "";
    public ulong RandomState { get; set; } = 0x9E3779B97F4A7C15UL;
    public List<CallFrame> CallStack { get; set; } = [];
    public Dictionary<string, object?> Vars { get; set; } = new();
    public Dictionary<string, int> Inventory { get; set; } = new();
    public SceneState Scene { get; set; } = new();
    public HashSet<string> Visited { get; set; } = [];
    public HashSet<string> Clicked { get; set; } = [];
    public HashSet<string> Bought { get; set; } = [];
    public List<LogEntry> Log { get; set; } = [];
    public List<ScreenState> Screens { get; set; } = [];
    public int NextStamp { get; set; } = 1;
    public Dictionary<string, List<string>> SideAttributes { get; set; } = new();
    public string? SideImage { get; set; }
    public bool WindowShown { get; set; }
    public List<LogEntry> Nvl { get; set; } = [];

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    public static GameState Deserialize(string json)
    {
        // A JSON literal null deserializes to null, so a fresh default state is used instead.
        GameState state = JsonSerializer.Deserialize<GameState>(json, Json) ?? new();
        // Values typed object? come back from System.Text.Json as JsonElement, so each is passed
        // through Values.Normalize. Keys are snapshotted with ToList so the loop never enumerates
        // the dictionary it is writing to.
        foreach (string key in state.Vars.Keys.ToList())
            state.Vars[key] = Values.Normalize(state.Vars[key]);
        foreach (ScreenState screen in state.Screens)
        {
            for (int i = 0; i < screen.Args.Count; i++)
                screen.Args[i] = Values.Normalize(screen.Args[i]);
            foreach (string key in screen.Named.Keys.ToList())
                screen.Named[key] = Values.Normalize(screen.Named[key]);
            foreach (string key in screen.Vars.Keys.ToList())
                screen.Vars[key] = Values.Normalize(screen.Vars[key]);
        }
        foreach (SpriteState sprite in state.Scene.Sprites)
        {
            foreach (TransformRef transform in sprite.Transforms)
            {
                for (int i = 0; i < transform.Args.Count; i++)
                    transform.Args[i] = Values.Normalize(transform.Args[i]);
                foreach (string key in transform.Named.Keys.ToList())
                    transform.Named[key] = Values.Normalize(transform.Named[key]);
            }
            // An old save's single At name replaces the whole Transforms list with one transform
            // that has no arguments. Clearing At stops the migration from running again on a later
            // load.
            if (sprite.At is not null)
            {
                sprite.Transforms = [new TransformRef { Name = sprite.At }];
                sprite.At = null;
            }
        }

        // For example, "bg room night" becomes a sprite with Tag "bg" and Attributes ["room",
        // "night"], inserted at index 0 ahead of every existing sprite.
        if (state.Scene.Background is string legacyBackground)
        {
            string[] words = legacyBackground.Split(' ');
            state.Scene.Sprites.Insert(0, new SpriteState
            {
                Tag = words[0],
                Attributes = words.Skip(1).ToList(),
            });
            state.Scene.Background = null;
        }
        // The legacy music field becomes the "music" channel, overwriting any entry already under
        // that key. Its loop flag comes from MusicLoop, which stays true when the JSON omits it,
        // and its volume keeps the default of 1.
        if (state.Scene.Music is string legacyMusic)
        {
            state.Scene.Channels["music"] = new ChannelPlaying
            {
                Files = [legacyMusic],
                Loop = state.Scene.MusicLoop,
            };
            state.Scene.Music = null;
        }
        return state;
    }

    /// <summary>
    /// The copy is rebuilt from JSON, so it also goes through the same normalization and legacy
    /// migration as a loaded save.
    /// </summary>
    public GameState Clone() => Deserialize(Serialize());
}
