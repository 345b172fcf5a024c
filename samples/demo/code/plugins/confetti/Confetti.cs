/// <summary>
/// A plugin: adds the <c>confetti</c> statement, and the <c>confetti_thrown</c> variable it
/// counts in.
/// </summary>
public sealed class Confetti : IVnPlugin
{
    public string Name => "confetti";

    public void Register(PluginRegistry registry)
    {
        registry.DeclareVariable("confetti_thrown", 0);
        // confetti [handfuls]: one handful when the line gives none.
        registry.AddCommand("confetti", (context, args) =>
        {
            context.Add("confetti_thrown", args.Number(0, 1));
            Game.Notify("Confetti!");
        }, 0, 1);
    }
}
