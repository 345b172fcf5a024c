/*
 * Immutable records describe a parsed screen: a definition holding parameters, keyed properties
 * and a tree of body nodes, with every node carrying its source position.
 */
using System.Collections.Generic;

namespace CVNEngine.Script
{
    public sealed record ScreenDef(
        string Name,
        IReadOnlyList<ScreenParam> Params,
        IReadOnlyList<(string Key, Expr Value)> Props,
        IReadOnlyList<SNode> Body,
        SourcePos Pos);

    // screen body nodes
    public abstract record SNode(SourcePos Pos);

    /// <summary>
    /// Children lets elements nest, so a screen body forms a tree of SNode values.
    /// </summary>
    public sealed record SElement(
        string Kind,
        IReadOnlyList<Expr> Positional,
        IReadOnlyList<(string Key, Expr Val)> Props,
        IReadOnlyList<Expr> At,
        IReadOnlyList<SNode> Children,
        SourcePos Pos) : SNode(Pos);

    // If or ShowIf
    public sealed record SIf(
        IReadOnlyList<(Expr Cond, IReadOnlyList<SNode> Body)> Branches,
        SourcePos Pos,
        bool IsShowIf = false) : SNode(Pos);

    /// <summary>
    /// Vars is a list, so one loop can bind several names over Seq.
    /// </summary>
    public sealed record SFor(
        IReadOnlyList<string> Vars,
        Expr Seq,
        IReadOnlyList<SNode> Body,
        SourcePos Pos) : SNode(Pos);

    public sealed record SDefault(string Name, Expr Value, SourcePos Pos) : SNode(Pos);
}
