/*
 * Runtime event that names a screen by string and carries nothing else.
 */
namespace CVNEngine.Runtime;

public sealed record ScreenEvent(string Screen) : RuntimeEvent;
