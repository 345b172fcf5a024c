/*
 * Immutable syntax-tree records for script statements (labels with nested bodies, dialogue lines,
 * and show, scene, hide and with commands), each passing its source position to the Stmt base.
 */
namespace CVNEngine.Script;

public sealed record LabelStmt(string Name, IReadOnlyList<Stmt> Body, SourcePos Pos) : Stmt(Pos);

public sealed record SayStmt(
    string? Speaker,
    bool SpeakerIsName,
    IReadOnlyList<string> Attributes,
    string Text,
    SourcePos Pos) : Stmt(Pos);

public sealed record ShowStmt(
    string Tag,
    IReadOnlyList<string> Attributes,
    Expr? Expression,
    IReadOnlyList<Expr> At,
    string? As,
    IReadOnlyList<string> Behind,
    Expr? Zorder,
    string Layer,
    AtlBlock? Atl,
    Expr? Transition,
    SourcePos Pos) : Stmt(Pos)
{
    /// <summary>
    /// Uses the As alias when one is given and falls back to Tag when As is null.
    /// </summary>
    public string DisplayTag => As ?? Tag;
}

public sealed record SceneStmt(ShowStmt Show, string Layer, Expr? Transition, SourcePos Pos) : Stmt(Pos);

public sealed record HideStmt(string Tag, string Layer, Expr? Transition, SourcePos Pos) : Stmt(Pos);

public sealed record WithStmt(Expr Transition, SourcePos Pos) : Stmt(Pos);
