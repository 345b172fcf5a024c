/*
 * A string set and a value dictionary kept outside GameState.
 */
namespace CVNEngine.Runtime;

public sealed class PersistentData
{
    public HashSet<string> SeenLines { get; set; } = [];
    public Dictionary<string, object?> Values { get; set; } = new();
}
