namespace CVNEngine.Data;

using CVNEngine.Script;

/// <summary>An object the player can hold.</summary>
public sealed record ItemDef(string Id, string Name, double Price, IReadOnlyList<string> Tags, string Description, string Icon);

/// <summary>A shop: its title, its background and the items it lists.</summary>
public sealed record ShopDef(string Id, string Title, string Background, IReadOnlyList<string> Items);

/// <summary>A place on the map.</summary>
public sealed record MapArea(string Id, string Label, string Mask, Expr When, string Name);
