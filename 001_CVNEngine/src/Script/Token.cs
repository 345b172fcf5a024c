namespace CVNEngine.Script;

/// <summary>One unit of script source. A string keeps its unescaped text, a number its value.</summary>
public readonly record struct Token(TokenKind Kind, string Text, double Number, int Column)
{
    public bool Is(TokenKind kind, string text) => Kind == kind && Text == text;
    public bool IsOp(string text) => Kind == TokenKind.Op && Text == text;
    public bool IsIdent(string text) => Kind == TokenKind.Ident && Text == text;

    /// <summary>
    /// Strings are shown in quotes so an error message can tell the text "go" from the identifier
    /// go.
    /// </summary>
    public override string ToString() => Kind switch
    {
        TokenKind.String => $"\"{Text}\"",
        TokenKind.End => "end of line",
        _ => Text,
    };
}
