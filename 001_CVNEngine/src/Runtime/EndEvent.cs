/*
 * Runtime event that carries no data; its type alone is the signal.
 */
namespace CVNEngine.Runtime;

public sealed record EndEvent() : RuntimeEvent;
