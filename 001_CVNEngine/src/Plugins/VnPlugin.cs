namespace CVNEngine.Plugins;

/// <summary>A plugin's command for the CVN script.</summary>
public delegate void CommandHandler(PluginContext context, IReadOnlyList<object> args);

/// <summary>A plugin's function for expressions.</summary>
public delegate object? FunctionHandler(PluginContext context, IReadOnlyList<object> args, IReadOnlyDictionary<string, object?> named);

/// <summary>A set of commands and/or expression functions, registered through a <see cref="PluginRegistry"/>.</summary>
public interface IVnPlugin
{
    string Name { get; }
    /// <summary>
    /// Every command and function the plugin offers is added here, since the interface has no other
    /// hook.
    /// </summary>
    void Register(PluginRegistry registry);
}
