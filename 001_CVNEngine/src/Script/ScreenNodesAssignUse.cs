/*
 * Screen node records: an assignment, and a use of another screen by name.
 */
using System.Collections.Generic;

namespace CVNEngine.Script
{
    public sealed record SAssign(string Name, string Op, Expr Value, SourcePos Pos) : SNode(Pos);
    /// <summary>
    /// Args are positional arguments; Named maps each keyword to its expression.
    /// </summary>
    public sealed record SUse(string Screen, IReadOnlyList<Expr> Args, IReadOnlyDictionary<string, Expr> Named, SourcePos Pos) : SNode(Pos);
}
