namespace CVNEngine.Script;

/// <summary>
/// An ATL statement. The derivatives of <see cref="AtlStmt"/>
/// describe the body of an ATL block.
/// </summary>
public abstract record AtlStmt(SourcePos Pos);

/// <summary>An <c>&lt; props &gt;</c> snapshot — the body of an <c>at</c>-initializer.</summary>
public sealed record AtlProps(IReadOnlyList<AtlProp> Props, SourcePos Pos) : AtlStmt(Pos);

/// <summary>
/// A single prop assignment inside <c>&lt; props &gt;</c>: a <c>name expr</c> pair.
/// </summary>
public sealed record AtlProp(string Name, Expr Value);

/// <summary>
/// An interpolation clause — the animation form of <c>at</c>: an optional
/// warper, a duration and the props to animate towards.
/// </summary>
public sealed record AtlInterp(string? Warper, Expr Duration,
    IReadOnlyList<AtlProp> Props,
    SourcePos Pos) : AtlStmt(Pos);

/// <summary>
/// A <c>pause &lt; expr &gt;</c> clause inside an ATL body. Only
/// meaningful inside an ATL clause context, hence it lives under <see cref="AtlStmt"/> rather
/// than <see cref="Stmt"/> directly.
/// </summary>
public sealed record AtlPause(Expr Duration, SourcePos Pos) : AtlStmt(Pos);
