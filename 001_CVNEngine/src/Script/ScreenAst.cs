namespace CVNEngine.Script;

/// <summary>
/// A <c>screen &lt;name&gt;:</c> block — UI layout + handlers.
/// </summary>
public sealed record ScreenStmt(ScreenDef Def, SourcePos Pos) : Stmt(Pos);

/// <summary>
/// A <c>style &lt;Name&gt;:</c> block — UI styling.
/// </summary>
public sealed record StyleStmt(StyleDef Def, SourcePos Pos) : Stmt(Pos);

/// <summary>
/// A screen command line: <c>text …</c>, <c>button …</c>, <c>hbox:</c> /
/// <c>vbox:</c> / <c>grid:</c> (with an indented body), <c>image …</c>, etc. The
/// head word is the command; positional args and named args are kept; an optional
/// transition expression is kept separately.
/// </summary>
public sealed record ScreenCmdStmt(string Command, string? Name,
    IReadOnlyList<Expr> Args,
    IReadOnlyDictionary<string, Expr> Named,
    Expr? Transition,
    SourcePos Pos) : Stmt(Pos);
