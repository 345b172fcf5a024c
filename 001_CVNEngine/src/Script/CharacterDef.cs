using System.Collections.Generic;

namespace CVNEngine.Script;

/// <summary>Named character metadata, referenced by id in <see cref="SayStmt"/>.</summary>
public sealed record CharacterDef(
    string Id,
    Expr Name,
    string? Color,
    string? ImageTag,
    SourcePos Pos,
    bool Nvl = false,
    IReadOnlyDictionary<string, Expr>? Props = null
);
