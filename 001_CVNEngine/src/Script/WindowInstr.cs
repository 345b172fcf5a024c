namespace CVNEngine.Script;

/// <summary>
/// Emit a <c>window</c> backend call to control the text window from script
/// (wm.window("show"), wm.window("hide"), wm.window("auto"), wm.window("none")).
/// </summary>
public sealed record WindowInstr(
    string Kind,
    string? Op,
    Expr? Transition,
    SourcePos Pos
) : Instr(Pos);
