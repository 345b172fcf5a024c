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
