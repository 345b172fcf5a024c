namespace CVNEngine.Script;

/// <summary>
/// A named group of layers in a layout: the layers a cast member's image is assembled
/// from are sorted into groups, drawn in the group's order.
///
/// A group's <c>Auto</c> makes the engine choose one of its layers itself, and
/// <c>Multiple</c> lets more than one of its layers be on at once.
/// </summary>
public sealed record LayerGroup(string Name, bool Auto, bool Multiple, int Order,
                                string Variant = null,
                                string Prefix = null,
                                IReadOnlyList<Expr> At = null);

/// <summary>
/// One drawable thing in a cast member.
///
/// Which picture(s) are drawn is decided by the small boolean rules on the class, which is
/// what lets one layout carry several poses: <c>default</c> is what's on when nothing has
/// been said, and the three <c>if-*</c> lists are AND/OR/AND-NOT over the attributes that
/// are currently on.
/// </summary>
public sealed record LayerDef(string Kind, string Group, string Attr, bool Default, Expr Image,
                              IReadOnlyList<(Expr Cond, Expr Image)> Branches,
                              IReadOnlyList<string> IfAll, IReadOnlyList<string> IfAny, IReadOnlyList<string> IfNot,
                              SourcePos Pos,
                              IReadOnlyList<Expr> At = null,
                              string Variant = null);
