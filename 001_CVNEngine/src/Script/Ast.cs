/*
 * Syntax-tree statement records; each statement carries a SourcePos naming its file and line,
 * printed as "file:line".
 */
namespace CVNEngine.Script;

public readonly record struct SourcePos(string File, int Line)
{
    public override string ToString() => $"{File}:{Line}";
}

public abstract record Stmt(SourcePos Pos);

/// <summary>
/// Nvl and Props are optional, so they follow Pos; Props stays null when none are given.
/// </summary>
public sealed record DefineCharacterStmt(string Id, Expr Name, string? Color, string? ImageTag, SourcePos Pos,
    bool Nvl = false,
    IReadOnlyDictionary<string, Expr>? Props = null) : Stmt(Pos);
public sealed record WindowStmt(string Kind, string Op, Expr? Transition, SourcePos Pos) : Stmt(Pos);
public sealed record DefineStmt(string Name, Expr Value, SourcePos Pos) : Stmt(Pos);
public sealed record DefaultStmt(string Name, Expr Value, SourcePos Pos) : Stmt(Pos);
