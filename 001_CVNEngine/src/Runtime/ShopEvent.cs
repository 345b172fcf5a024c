/*
 * Runtime event carrying a shop definition, a view of each item and a money amount.
 */
using System.Collections.Generic;
using CVNEngine.Data;

namespace CVNEngine.Runtime;

public sealed record ShopEvent(
    ShopDef Shop,
    IReadOnlyList<ShopItemView> Items,
    double Money) : RuntimeEvent;
