/*
 * Holds a named transform definition and a compile result, which counts as successful only when a
 * program exists and no errors were recorded.
 */
namespace CVNEngine.Script;

using System.Collections.Generic;

public sealed record TransformDef(
    string Name, IReadOnlyList<TransformParam> Params, AtlBlock Block, SourcePos Pos);

public sealed class CompileResult
{
    public GameProgram Program { get; init; }
    public List<ScriptException> Errors { get; } = new();
    public bool Ok => Errors.Count == 0 && Program != null;
}
