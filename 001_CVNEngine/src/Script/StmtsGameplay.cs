/*
 * Records for gameplay script statements (items, purchases, shops, maps, hotspots, inventory,
 * plugin commands, pass), each passing its source position to the Stmt base.
 */
using System.Collections.Generic;

namespace CVNEngine.Script;

/// <summary>
/// Count is an Expr, so the amount can be any expression, not only a literal.
/// </summary>
public sealed record GiveStmt(string Item, Expr Count, SourcePos Pos) : Stmt(Pos);
public sealed record TakeStmt(string Item, Expr Count, SourcePos Pos) : Stmt(Pos);
public sealed record BuyStmt(string Item, Expr Price, SourcePos Pos) : Stmt(Pos);
public sealed record ShopStmt(string Shop, SourcePos Pos) : Stmt(Pos);
public sealed record MapStmt(string Map, string Goal, SourcePos Pos) : Stmt(Pos);
public sealed record HotspotStmt(string Id, string HoverText, SourcePos Pos) : Stmt(Pos);
public sealed record InventoryStmt(SourcePos Pos) : Stmt(Pos);
/// <summary>
/// Args keeps the argument expressions in list order.
/// </summary>
public sealed record PluginStmt(string Command, IReadOnlyList<Expr> Args, SourcePos Pos) : Stmt(Pos);
public sealed record PassStmt(SourcePos Pos) : Stmt(Pos);
