namespace CVNEngine.Script;

/// <summary>A screen parameter — name and optional default expression (null if none).</summary>
public sealed record ScreenParam(string Name, Expr? Default);
