/*
 * Records describing audio, notification and screen side effects, each deriving from Effect.
 * PlayEffect carries a list of files plus fade, loop, volume and queue settings;
 * ChannelVolumeEffect and StopEffect identify channels by plain name.
 */
using CVNEngine.Script;

namespace CVNEngine.Runtime;

public sealed record PlayEffect(AudioChannel Channel, IReadOnlyList<string> Files, double? FadeIn, double? FadeOut, bool Loop, double Volume, bool Queue) : Effect
{
    /// <summary>
    /// When Files has no entries, File yields an empty string instead of throwing on the index.
    /// </summary>
    public string File => Files.Count > 0 ? Files[0] : "";
};
public sealed record ChannelVolumeEffect(string Channel, double Volume, double Delay) : Effect;
public sealed record StopEffect(string Channel, double? FadeOut) : Effect;
public sealed record NotifyEffect(string Message) : Effect;
public sealed record ScreenShowEffect(ScreenState Screen, bool Showing, double Duration) : Effect;
public sealed record UiActionEffect(ScreenAction Action) : Effect;
