/*
 * Runtime event carrying a hotspot's string id and its hover text.
 */
namespace CVNEngine.Runtime;

public sealed record HotspotEvent(string Id, string HoverText) : RuntimeEvent;
