/*
 * An exception for script errors whose message begins with the source position, which Pos keeps.
 */
using CVNEngine.Plugins;
using CVNEngine.Script;

namespace CVNEngine.Runtime;

public class ScriptRuntimeException : Exception
{
    public SourcePos Pos { get; }
    public ScriptRuntimeException(SourcePos pos, string message)
        : base($"{pos} {message}") => Pos = pos;
}
