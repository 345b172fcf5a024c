using System.Collections.Generic;

namespace CVNEngine.Runtime;

/// <summary>Base type for all runtime events emitted from the VM.</summary>
public abstract record RuntimeEvent;

/// <summary>
/// Emitted when a line of dialogue should be rendered. The front-end is
/// responsible for stitching successive SayEvents together if it wants
/// “extend”-style continuation, but ExtendFrom is also surfaced here as a hint.
/// </summary>
public sealed record SayEvent(
    string? SpeakerId,
    string? Name,
    string? Color,
    string Text,
    string? LineId,
    bool Seen) : RuntimeEvent
{
    /// <summary>
    /// Declared outside the positional list, so it is set only through an object initializer,
    /// defaults to 0 and is left out of Deconstruct, yet still counts in record equality.
    /// </summary>
    public int ExtendFrom { get; init; }

    /// <summary>
    /// Like ExtendFrom, this stays false unless an initializer sets it.
    /// </summary>
    public bool Nvl { get; init; }
}

public sealed record ChoiceView(int Index, string Text);

/// <summary>
/// Emitted when <c>menu</c> is reached. The prompt is included so front-ends
/// can display it the same way they would a Say event (prompt is optional).
/// </summary>
public sealed record MenuEvent(
    SayEvent? Prompt,
    IReadOnlyList<ChoiceView> Choices) : RuntimeEvent;

/// <summary>
/// Emitted when <c>input</c> runs. The Length/Allow/Exclude/Mask fields are
/// passed along so the host can render a sensible text box without re-parsing
/// the script.
/// </summary>
public sealed record InputEvent(
    string Prompt,
    string Default,
    int? Length,
    string Allow,
    string Exclude,
    string Mask) : RuntimeEvent;

/// <summary>
/// Seconds is nullable, so hosts must handle a pause that carries no duration.
/// </summary>
public sealed record PauseEvent(double? Seconds) : RuntimeEvent;

public sealed record AreaView(
    string Id,
    string Name,
    string Label,
    string Mask,
    bool Available,
    bool IsGoal);

/// <summary>
/// Emitted whenever a <c>show map</c> command runs. The host is expected to
/// replace its cached map layout with the event's contents.
/// </summary>
public sealed record MapEvent(
    Data.MapDef Map,
    IReadOnlyList<AreaView> Areas) : RuntimeEvent;
