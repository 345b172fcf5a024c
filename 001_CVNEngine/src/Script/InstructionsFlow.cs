namespace CVNEngine.Script;

// ─────────────────────────────────────────────────────────────────────────────
// AUDIO / TIMING
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>stop Voice/bgm [fade 1.0]</summary>
public sealed record StopInstr(string Channel, double? FadeOut, SourcePos Pos)
    : Instr(Pos);

/// <summary>pause 2.0</summary>
public sealed record PauseInstr(Expr Seconds, SourcePos Pos) : Instr(Pos);

// ─────────────────────────────────────────────────────────────────────────────
// JUMP / CALL / RETURN / GOTO
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>jump scene.label</summary>
public sealed record JumpInstr(string Target, SourcePos Pos) : Instr(Pos);

/// <summary>call scene.label</summary>
public sealed record CallInstr(string Target, SourcePos Pos) : Instr(Pos);

/// <summary>return</summary>
public sealed record ReturnInstr(SourcePos Pos) : Instr(Pos);

/// <summary>Absolute jump to an instruction index.</summary>
public sealed record GotoInstr(SourcePos Pos) : Instr(Pos)
{
    /// <summary>Index to jump to; set by linker.</summary>
    public int Target { get; set; }
}

/// <summary>if cond goto 12  (internal — false-branch jump)</summary>
public sealed record JumpIfFalseInstr(Expr Condition, SourcePos Pos) : Instr(Pos)
{
    /// <summary>
    /// Index taken when Condition is false. Like GotoInstr.Target it sits outside the constructor,
    /// so it reads 0 until assigned, and record equality compares it too.
    /// </summary>
    public int Target { get; set; }
}

// ─────────────────────────────────────────────────────────────────────────────
// MENU
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>menu { "Choice A" if $cond { ... } }</summary>
public sealed record MenuOption(string Text, Expr? Condition)
{
    /// <summary>First instruction of the option's body; set by linker.</summary>
    public int Target { get; set; }
}

/// <summary>
/// Jump targets live on each MenuOption and are set after construction. Record equality compares
/// Options by list reference, not by content.
/// </summary>
public sealed record MenuInstr(
    SayInstr Prompt,
    IReadOnlyList<MenuOption> Options,
    SourcePos Pos) : Instr(Pos);
