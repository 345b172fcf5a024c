/*
 * Runtime event listing item definitions, each paired with a count, plus a money amount.
 */
using System.Collections.Generic;
using CVNEngine.Data;

namespace CVNEngine.Runtime;

public sealed record InventoryEntry(ItemDef Item, int Count);

public sealed record InventoryEvent(
    IReadOnlyList<InventoryEntry> Items,
    double Money) : RuntimeEvent;
