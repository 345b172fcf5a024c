/*
 * Immutable statement records for media commands (images, transforms, audio playback and stopping,
 * voice, pauses), each passing its source position to the Stmt base.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace CVNEngine.Script;

public sealed record LayeredImageStmt(LayeredImageDef Def, SourcePos Pos) : Stmt(Pos);

public sealed record ImageStmt(string Name, Expr? Value, AtlBlock? Atl, SourcePos Pos) : Stmt(Pos);

public sealed record TransformStmt(TransformDef Def, SourcePos Pos) : Stmt(Pos);

/// <summary>
/// Nullable options such as FadeIn, Loop and Volume can be left unset, whereas IfChanged and Queue
/// are plain flags that always carry a value.
/// </summary>
public sealed record PlayStmt(
    string Channel,
    Expr? Files,
    double? FadeIn,
    double? FadeOut,
    bool? Loop,
    // `if_changed` modifier.
    bool IfChanged,
    double? Volume,
    bool Queue,
    SourcePos Pos) : Stmt(Pos);

public sealed record StopStmt(string Channel, double? FadeOut, SourcePos Pos) : Stmt(Pos);

public sealed record VoiceStmt(Expr File, bool Sustain, SourcePos Pos) : Stmt(Pos);

public sealed record PauseStmt(Expr? Seconds, SourcePos Pos) : Stmt(Pos);
