namespace CVNEngine.Runtime;

/// <summary>The base of the values an image can be made of.</summary>
public abstract record ImageValue;
