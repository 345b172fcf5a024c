/*
 * A style definition: its name, its parent, and its property expressions, kept in order.
 */
using System.Collections.Generic;

namespace CVNEngine.Script
{
    public sealed record StyleDef(string Name, string Parent,
        IReadOnlyList<(string key, Expr value)> Props, SourcePos Pos);
}
