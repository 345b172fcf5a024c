namespace CVNEngine.Script;

/// <summary>
/// Implementation of jump statement <c>jump &lt;target&gt;</c>.
/// </summary>
/// <param name="Target">Target label name.</param>
/// <param name="Pos">Source position.</param>
public sealed record JumpStmt(string Target, SourcePos Pos) : Stmt(Pos);

/// <summary>
/// Implementation of call statement <c>call &lt;target&gt;</c>.
/// </summary>
/// <param name="Target">Target label name.</param>
/// <param name="Pos">Source position.</param>
public sealed record CallStmt(string Target, SourcePos Pos) : Stmt(Pos);

/// <summary>
/// Implementation of return statement <c>return</c>.
/// </summary>
/// <param name="Pos">Source position.</param>
public sealed record ReturnStmt(SourcePos Pos) : Stmt(Pos);
