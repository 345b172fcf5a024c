using System.Collections.Generic;

namespace CVNEngine.Script
{
    /// <summary>An ATL <c>repeat</c> statement with its count expression.</summary>
    public sealed record AtlRepeat(Expr Count, SourcePos Pos) : AtlStmt(Pos);

    /// <summary>An ATL embedded block literal <c>{ ... }</c> used as a statement.</summary>
    public sealed record AtlBlockStmt(AtlBlock Block, SourcePos Pos) : AtlStmt(Pos);

    /// <summary>An ATL <c>parallel</c> statement with its branches.</summary>
    public sealed record AtlParallel(IReadOnlyList<AtlBlock> Branches, SourcePos Pos) : AtlStmt(Pos);

    /// <summary>An ATL <c>choice</c> statement: a list of weighted branches.</summary>
    public sealed record AtlChoice(IReadOnlyList<(double Weight, AtlBlock Block)> Options, SourcePos Pos)
        : AtlStmt(Pos);

    /// <summary>An ATL <c>image</c> statement with its image expression.</summary>
    public sealed record AtlImage(Expr Image, SourcePos Pos) : AtlStmt(Pos);

    /// <summary>An ATL <c>include name [args] [with {k: v}]</c> statement.</summary>
    public sealed record AtlInclude(
        string Name,
        IReadOnlyList<Expr> Args,
        IReadOnlyDictionary<string, Expr> Named,
        SourcePos Pos) : AtlStmt(Pos);

    /// <summary>An ATL <c>on event, event: ...</c> block: the events it handles and its body.</summary>
    public sealed record AtlOn(IReadOnlyList<string> Events, AtlBlock Block, SourcePos Pos) : AtlStmt(Pos);

    /// <summary>An ATL block: a sequential list of animation statements.</summary>
    public sealed record AtlBlock(IReadOnlyList<AtlStmt> Stmts);

    /// <summary>One parameter of an <c>atl.transform</c>: a name with an optional default value.</summary>
    public sealed record TransformParam(string Name, Expr? Default);
}
