using System.Collections.Generic;
using System.Linq;

namespace CVNEngine.Script;

/// <summary>Parsed form of the game script: an ordered instruction stream with label metadata,
/// plus compile-time data needed by the player (images, screens).</summary>
public sealed class GameProgram
{
    /// <summary>
    /// Ordered instruction stream. Labels and LabelEnds store positions in this list, so inserting
    /// or removing instructions shifts every later index and those maps must be updated to match.
    /// </summary>
    public List<Instr> Code { get; } = new();

    /// <summary>Label name → first instruction index inside <see cref="Code"/>.</summary>
    public Dictionary<string, int> Labels { get; } = new();

    /// <summary>Label name → instruction index immediately after the label ends.</summary>
    public Dictionary<string, int> LabelEnds { get; } = new();

    /// <summary>Character metadata, keyed by Id.</summary>
    public Dictionary<string, CharacterDef> Characters { get; } = new();

    /// <summary>Top-level "define varname = expr" statements (in order).</summary>
    public List<DefineStmt> Defines { get; } = new();

    /// <summary>Top-level "default varname = expr" statements (in order).</summary>
    public List<DefaultStmt> Defaults { get; } = new();

    /// <summary>Image tag → definition.</summary>
    public Dictionary<string, ImageStmt> Images { get; } = new();

    /// <summary>lang → character id → dialogue override (translate block).</summary>
    public Dictionary<string, Dictionary<string, IReadOnlyList<SayStmt>>> Translations { get; } = new();

    /// <summary>lang → [original string → translated string] from translate strings blocks.</summary>
    public Dictionary<string, Dictionary<string, string>> Strings { get; } = new();

    /// <summary>Layered images defined via layeredimage statements.</summary>
    public Dictionary<string, LayeredImageDef> Layered { get; } = new();

    /// <summary>Named image transforms defined via transform statements.</summary>
    public Dictionary<string, TransformDef> Transforms { get; } = new();

    /// <summary>Named audio queues; starts with <see cref="AudioChannel.Defaults"/> (music/sound/voice)
    /// plus a built-in "audio" multi-channel.</summary>
    public Dictionary<string, AudioChannel> Channels { get; } = AudioChannel.Defaults();

    /// <summary>name → screen UI definition.</summary>
    public Dictionary<string, ScreenDef> Screens { get; } = new();

    /// <summary>name → style definition.</summary>
    public Dictionary<string, StyleDef> Styles { get; } = new();

    /// <summary>Languages found in translate blocks and translate strings blocks, distinct and sorted.</summary>
    public IEnumerable<string> Languages =>
        Translations.Keys.Concat(Strings.Keys).Distinct().OrderBy(x => x);

    /// <summary>Content hash of the script files this program was compiled from.</summary>
    public string Hash { get; set; } = "";
}

/// <summary>One audio queue (music, sound, voice, or a custom id): queue name → mixer + loop flag.</summary>
public sealed record AudioChannel(string Name, string Mixer, bool Loop, bool Multi = false)
{
    /// <summary>
    /// Builds a fresh dictionary on every call, so each GameProgram owns its own Channels map and
    /// adding a custom queue to one never leaks into another. Each key matches the channel's Name.
    /// Only "music" loops by default. "sound" and "audio" share the "sfx" mixer, and "audio" is the
    /// only channel flagged Multi.
    /// </summary>
    public static Dictionary<string, AudioChannel> Defaults() => new Dictionary<string, AudioChannel>
    {
        ["music"] = new("music", "music", Loop: true),
        ["sound"] = new("sound", "sfx",   Loop: false),
        ["voice"] = new("voice", "voice", Loop: false),
        ["audio"] = new("audio", "sfx",   Loop: false, Multi: true),
    };
}
