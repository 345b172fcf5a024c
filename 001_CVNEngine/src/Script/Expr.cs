namespace CVNEngine.Script;

/// <summary>An expression in a script, with the line it came from.</summary>
public abstract record Expr(int Line);

/// <summary>A literal value.</summary>
public sealed record LiteralExpr(object? Value, int Line) : Expr(Line)
{
    /// <summary>
    /// This is not part of the constructor, so it stays false unless set with an initializer.
    /// </summary>
    public bool IsInt { get; init; }
}

/// <summary>A list of expressions.</summary>
public sealed record ListExpr(IReadOnlyList<Expr> Items, int Line) : Expr(Line);

/// <summary>A variable, constant or function name; dotted names stay whole, as "a.b.c".</summary>
public sealed record NameExpr(string Name, int Line) : Expr(Line);

/// <summary>A call of a registered function, with plain and named arguments.</summary>
public sealed record CallExpr(string Function, IReadOnlyList<Expr> Args, IReadOnlyDictionary<string, Expr> Named, int Line) : Expr(Line);

/// <summary>`target[index]`.</summary>
public sealed record IndexExpr(Expr Target, Expr Index, int Line) : Expr(Line);

/// <summary>`target.member` after a call, an index or a bracketed value.</summary>
public sealed record MemberExpr(Expr Target, string Member, int Line) : Expr(Line);

/// <summary>`-x` or `not x`.</summary>
public sealed record UnaryExpr(string Op, Expr Operand, int Line) : Expr(Line);

/// <summary>An arithmetic, comparison, `in`, `and` or `or` operation.</summary>
public sealed record BinaryExpr(string Op, Expr Left, Expr Right, int Line) : Expr(Line);

/// <summary>`then if condition else other`.</summary>
public sealed record CondExpr(Expr Condition, Expr Then, Expr Else, int Line) : Expr(Line);
