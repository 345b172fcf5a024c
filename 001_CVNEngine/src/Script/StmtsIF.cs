using System.Collections.Generic;

namespace CVNEngine.Script;

/// <summary>
/// Represents one branch in an <c>if</c> statement: a condition plus the
/// statements to execute when this branch is chosen.
/// </summary>
/// <param name="Condition">Branch condition expression.</param>
/// <param name="Body">Statements of the branch block.</param>
public sealed record IfBranch(Expr Condition, IReadOnlyList<Stmt> Body);

/// <summary>
/// Implementation of if statement <c>if</c>.
/// </summary>
/// <param name="Branches">Ordered branch list (first is <c>if</c>, rest are <c>else if</c>).</param>
/// <param name="Pos">Source position.</param>
public sealed record IfStmt(IReadOnlyList<IfBranch> Branches, SourcePos Pos) : Stmt(Pos);
