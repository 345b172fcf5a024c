using System.Collections.Generic;

namespace CVNEngine.Script;

/// <summary>Backend / pack action: "call plugin:name …" or "call import:key".</summary>
public sealed record PluginInstr(
    string Command,
    IReadOnlyList<Expr> Args,
    SourcePos Pos
) : Instr(Pos);

/// <summary>End of a label's body.</summary>
public sealed record EndInstr(SourcePos Pos) : Instr(Pos);

/// <summary>Append a screen element to the currently active layer from within a label body.</summary>
public sealed record ScreenCmdInstr(ScreenCmdStmt S) : Instr(S.Pos);
