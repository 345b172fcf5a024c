using System.Collections.Generic;

namespace CVNEngine.Script;

/// <summary>
/// Represents a menu choice <c>&lt;string&gt; [ if &lt;expr&gt; ] &lt;block&gt;</c>
/// with an optional condition.
/// </summary>
/// <param name="Text">Choice text string.</param>
/// <param name="Condition">Optional condition expression.</param>
/// <param name="Body">Statements of the choice block.</param>
/// <param name="Pos">Source position.</param>
public sealed record MenuChoice(
    string Text,
    Expr? Condition,
    IReadOnlyList<Stmt> Body,
    SourcePos Pos);

/// <summary>Implementation of <c>menuStmt</c>.</summary>
/// <param name="Prompt">Prompt statement to be printed before the actual menu.</param>
/// <param name="Choices">
/// List of <see cref="MenuChoice"/> in selection order.
/// </param>
/// <param name="Pos">Source position.</param>
public sealed record MenuStmt(SayStmt Prompt, IReadOnlyList<MenuChoice> Choices, SourcePos Pos)
    : Stmt(Pos);
