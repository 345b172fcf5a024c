/*
 * Instruction records each pass a source position to the base Instr, which also holds a settable
 * Label (empty by default) and Offset; most wrap one parsed statement or expression.
 */
using System.Collections.Generic;

namespace CVNEngine.Script;

public abstract record Instr(SourcePos Pos) {
    public string Label { get; set; } = "";
    public int Offset { get; set; }
}

public sealed record SayInstr(string? Speaker, bool SpeakerIsName,
    IReadOnlyList<string> Attributes, string Text, string? LineId, SourcePos Pos)
    : Instr(Pos);

public sealed record SceneInstr(SceneStmt S, SourcePos Pos) : Instr(Pos);

public sealed record ShowInstr(ShowStmt S, SourcePos Pos) : Instr(Pos);

public sealed record HideInstr(HideStmt S, SourcePos Pos) : Instr(Pos);

public sealed record WithInstr(Expr Transition, SourcePos Pos) : Instr(Pos);

/// <summary>
/// The position is taken from the wrapped statement, so no separate position is passed in.
/// </summary>
public sealed record PlayInstr(PlayStmt S) : Instr(S.Pos);

public sealed record ExprInstr(Expr Expr, SourcePos Pos) : Instr(Pos);

public sealed record VoiceInstr(VoiceStmt S) : Instr(S.Pos);
