using System.Collections.Generic;

namespace CVNEngine.Script;

/// <summary>An <c>input</c> phrase. <c>Variable</c> names the output variable to write into. <c>Args</c> are the positional
/// arguments; <c>Named</c> are the <c>Key: value</c> entries on the header line.</summary>
public sealed record InputInstr(string Variable, IReadOnlyList<Expr> Args,
    IReadOnlyDictionary<string, Expr> Named, SourcePos Pos)
    : Instr(Pos);

/// <summary>An <c>assign</c> phrase. <c>Op</c> is the assignment operator; <c>Value</c> is the right-hand expression.</summary>
public sealed record AssignInstr(string Variable, string Op, Expr Value, SourcePos Pos)
    : Instr(Pos);

// Items & commerce.

/// <summary>A <c>give</c> / <c>take</c> phrase: <c>Item</c> is the item, <c>Count</c> the amount, and <c>Take</c> is true
/// for <c>take</c>.</summary>
public sealed record GiveInstr(string Item, Expr Count, bool Take, SourcePos Pos)
    : Instr(Pos);

/// <summary>A <c>buy</c> phrase: <c>Item</c> is the item and <c>Price</c> the price expression.</summary>
public sealed record BuyInstr(string Item, Expr Price, SourcePos Pos)
    : Instr(Pos);

/// <summary>A <c>shop</c> phrase naming a shop.</summary>
public sealed record ShopInstr(string Shop, SourcePos Pos) : Instr(Pos);

// World & map.

/// <summary>A <c>map</c> phrase with a map and a goal.</summary>
public sealed record MapInstr(string Map, string Goal, SourcePos Pos) : Instr(Pos);

/// <summary>A <c>hotspot</c> phrase with an id and hover text.</summary>
public sealed record HotspotInstr(string Id, string HoverText, SourcePos Pos) : Instr(Pos);

/// <summary>An <c>inventory</c> phrase.</summary>
public sealed record InventoryInstr(SourcePos Pos) : Instr(Pos);
