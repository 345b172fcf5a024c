using CVNEngine.Runtime;

namespace CVNEngine.Saves;

/// <summary>A save slot's thumbnail as an image.</summary>
public sealed record SaveThumbImage(string Slot) : ImageValue;
