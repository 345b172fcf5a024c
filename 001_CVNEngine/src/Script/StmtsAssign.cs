namespace CVNEngine.Script;

/// <summary>
/// Implementation of assignment grammar rule
/// <c>&lt;name&gt; &lt;assignOp&gt; &lt;expr&gt;</c>.
/// </summary>
/// <param name="Variable">The destination variable name.</param>
/// <param name="Op">The assignment operator used.</param>
/// <param name="Value">Expression to evaluate on the right-hand side.</param>
/// <param name="Pos">Source position.</param>
public sealed record AssignStmt(string Variable, string Op, Expr Value, SourcePos Pos)
    : Stmt(Pos);

/// <summary>
/// Implementation of grammar rule <c>&lt;expr&gt;</c>.
/// </summary>
/// <param name="Expr">Expression to evaluate.</param>
/// <param name="Pos">Source position.</param>
public sealed record ExprStmt(Expr Expr, SourcePos Pos) : Stmt(Pos);
