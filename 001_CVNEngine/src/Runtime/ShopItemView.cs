/*
 * View of one shop item: its definition, an affordability flag and the count owned.
 */
using CVNEngine.Data;

namespace CVNEngine.Runtime;

public sealed record ShopItemView(ItemDef Item, bool CanAfford, int Owned);
