namespace CVNEngine.Script;

/// <summary>A little cursor over one line's tokens, for reading command arguments.
/// It reads expressions (how conditions are written), keywords (the small handwritten
/// words each command uses, like `n at left` in <c>show</c>), punctuation, names and
/// quoted text.
///
/// This one type is shared by the statement commands and the layout file, so the two can't
/// drift apart: the thing that reads <c>layer</c> lines in a layout is the very same code
/// that reads them in a <c>.cvns</c> script. If you want to know what statements
/// (<c>if</c>, <c>show</c>) are allowed to look like, this is the file to read.</summary>
public sealed class TokenReader
{
    /// <summary>
    /// The list must hold at least one token and end with an End token, because Peek and Next clamp
    /// every read to the last index instead of failing.
    /// </summary>
    private readonly List<Token> _tokens;
    public int Pos;

    public string File { get; }
    public int Line { get; }

    public TokenReader(List<Token> tokens, string file, int line)
    {
        _tokens = tokens;
        File = file;
        Line = line;
    }

    // Walking along

    /// <summary>The token `ahead` places along, or the final <c>End</c> token if there
    /// isn't that many left.</summary>
    public Token Peek(int ahead = 0) => _tokens[Math.Min(Pos + ahead, _tokens.Count - 1)];

    /// <summary>
    /// Pos still grows past the last token, so after reading past the end Pos can exceed the count
    /// while every read keeps returning End.
    /// </summary>
    public Token Next() => _tokens[Math.Min(Pos++, _tokens.Count - 1)];

    public bool AtEnd => Peek().Kind == TokenKind.End;

    /// <summary>
    /// This builds the exception without throwing it, so callers write `throw Error(...)`.
    /// </summary>
    public ScriptException Error(string reason) => new(File, Line, reason);

    /// <summary>Consume one operator, if that's what's here.</summary>
    public bool TryOp(string op)
    {
        if (Peek().IsOp(op)) { Pos++; return true; }
        return false;
    }

    /// <summary>Consume one word, if it's this one. Words are how most statements and
    /// layout files are laid out (`if`, `at`, `else`), so this is used a lot.</summary>
    public bool TryIdent(string word)
    {
        if (Peek().IsIdent(word)) { Pos++; return true; }
        return false;
    }

    public void ExpectOp(string op)
    {
        if (!TryOp(op)) throw Error($"expected '{op}' but found {Peek()}");
    }

    /// <summary>Consume one word and give its text. `what` names the thing being read, so a
    /// mistake reads "expected a word ... but found end of line" rather than something
    /// generic.</summary>
    public string ExpectIdent(string what)
    {
        var t = Next();
        if (t.Kind != TokenKind.Ident) throw Error($"expected {what} but found {t}");
        return t.Text;
    }

    /// <summary>Consume one quoted text, such as a file name or a label, and give its
    /// characters back.</summary>
    public string ExpectString(string what)
    {
        var t = Next();
        if (t.Kind != TokenKind.String) throw Error($"expected {what} in quotes but found {t}");
        return t.Text;
    }

    /// <summary>Check there's nothing left on the line. `narrate "hi" narrate "oops"`
    /// is a mistake, and the error reads better spelled out than left implied.</summary>
    public void ExpectEnd()
    {
        if (!AtEnd) throw Error($"unexpected {Peek()} at the end of the line");
    }

    /// <summary>A word that may be joined to its neighbours with dots, so
    /// <c>system.flags.x = 1</c> reads as one name. Commands use this for a flag, a
    /// qualified group like <c>pose.face</c>, or a setting's key.</summary>
    public string ReadDotted(string what)
    {
        var name = ExpectIdent(what);
        // A dot with no word after it is left unread. For `a.` this gives "a" and leaves the dot.
        while (Peek().IsOp(".") && Peek(1).Kind == TokenKind.Ident) { Pos++; name += "." + Next().Text; }
        return name;
    }

    // Expression parsing.
    //
    // Precedence from loosest to tightest:
    //   if/else   or   and   not   comparison   + -   * / %   unary -   member .x   index [i]

    private static readonly string[] CompareOps = { "==", "!=", "<", "<=", ">", ">=" };

    public Expr ParseExpression()
    {
        var expr = ParseOr();

        // `a if cond else b` is one thing, not part of a comparison chain, so it's split
        //  off here rather than slotting into the ladder above.
        if (Peek().IsIdent("if"))
        {
            int save = Pos;
            Pos++;
            try
            {
                var cond = ParseOr();
                // The else side recurses into ParseExpression, so `a if c else b if d else e`
                // groups as `a if c else (b if d else e)`.
                if (TryIdent("else")) return new CondExpr(cond, expr, ParseExpression(), Line);
            }
            catch (ScriptException) { }
            // Rewinds to the `if` when there is no `else` or the condition fails to parse, so a
            // trailing `if` is left for the caller. The value parsed before it is still returned.
            Pos = save;
        }
        return expr;
    }

    private Expr ParseOr()
    {
        var left = ParseAnd();
        while (TryIdent("or")) left = new BinaryExpr("or", left, ParseAnd(), Line);
        return left;
    }

    private Expr ParseAnd()
    {
        var left = ParseNot();
        while (TryIdent("and")) left = new BinaryExpr("and", left, ParseNot(), Line);
        return left;
    }

    private Expr ParseNot()
    {
        // `not` sits above comparison, so `not a == b` means `not (a == b)`. The recursion also
        // allows `not not x`.
        if (TryIdent("not")) return new UnaryExpr("not", ParseNot(), Line);
        return ParseComparison();
    }

    private Expr ParseComparison()
    {
        var left = ParseAdd();
        // Comparisons fold left, so `a < b < c` builds `(a < b) < c`. `in` shares this level.
        while (true)
        {
            var t = Peek();
            if (t.Kind == TokenKind.Op && Array.IndexOf(CompareOps, t.Text) >= 0)
            {
                Pos++;
                left = new BinaryExpr(t.Text, left, ParseAdd(), Line);
            }
            else if (t.IsIdent("in"))
            {
                Pos++;
                left = new BinaryExpr("in", left, ParseAdd(), Line);
            }
            else break;
        }
        return left;
    }

    private Expr ParseAdd()
    {
        var left = ParseMul();
        while (Peek().IsOp("+") || Peek().IsOp("-"))
        {
            var op = Next().Text;
            left = new BinaryExpr(op, left, ParseMul(), Line);
        }
        return left;
    }

    private Expr ParseMul()
    {
        var left = ParseUnary();
        while (Peek().IsOp("*") || Peek().IsOp("/") || Peek().IsOp("%"))
        {
            var op = Next().Text;
            left = new BinaryExpr(op, left, ParseUnary(), Line);
        }
        return left;
    }

    private Expr ParseUnary()
    {
        // Unary minus wraps the postfix result, so `-a[0]` is `-(a[0])`. Because ParseMul calls
        // this, `2 * -3` also reads.
        if (TryOp("-")) return new UnaryExpr("-", ParseUnary(), Line);
        if (TryOp("+")) return ParseUnary();
        return ParsePostfix(ParsePrimary());
    }

    private Expr ParsePostfix(Expr e)
    {
        while (true)
        {
            // `.name`. Only an ident may follow the dot.
            if (Peek().IsOp(".") && Peek(1).Kind == TokenKind.Ident)
            {
                Pos++;
                e = new MemberExpr(e, Next().Text, Line);
            }
            else if (Peek().IsOp("["))
            {
                Pos++;
                var index = ParseExpression();
                ExpectOp("]");
                e = new IndexExpr(e, index, Line);
            }
            else break;
        }
        return e;
    }

    private Expr ParsePrimary()
    {
        var t = Next();
        switch (t.Kind)
        {
            case TokenKind.Number:
                // Integer-ness comes from the text alone: "3" is an int, "3.0" is not.
                return new LiteralExpr(t.Number, Line) { IsInt = !t.Text.Contains('.') };

            case TokenKind.String:
                return new LiteralExpr(t.Text, Line);

            case TokenKind.Ident:
                switch (t.Text)
                {
                    case "True" or "true": return new LiteralExpr(true, Line);
                    case "False" or "false": return new LiteralExpr(false, Line);
                    case "None" or "none": return new LiteralExpr(null, Line);
                }

                // Dots between words are joined here, so `result.flags.x` reads as one name.
                var name = t.Text;
                // A dotted plain name becomes one NameExpr such as "a.b.c". MemberExpr only
                // appears after a call, an index or a bracketed value, as in `f().x`.
                while (Peek().IsOp(".") && Peek(1).Kind == TokenKind.Ident) { Pos++; name += "." + Next().Text; }

                // A name followed by `(` is a method call.
                if (Peek().IsOp("("))
                {
                    Pos++;
                    var args = new List<Expr>();
                    var named = new Dictionary<string, Expr>();
                    if (!TryOp(")"))
                    {
                        do
                        {
                            // Named arguments, like color=...
                            if (Peek().Kind == TokenKind.Ident && Peek(1).IsOp("="))
                            {
                                var key = Next().Text;
                                Pos++;
                                // A repeated key replaces the earlier one, so `f(c=1, c=2)` keeps
                                // 2.
                                named[key] = ParseExpression();
                                continue;
                            }
                            if (named.Count > 0)
                                throw Error("a plain value can't come after a named one, like color=");
                            args.Add(ParseExpression());
                        } while (TryOp(","));
                        ExpectOp(")");
                    }
                    return new CallExpr(name, args, named, Line);
                }
                return new NameExpr(name, Line);

            case TokenKind.Op:
                if (t.Text == "(")
                {
                    // `()` is an empty tuple.
                    if (TryOp(")")) return new ListExpr(Array.Empty<Expr>(), Line);
                    var first = ParseExpression();
                    // Without a comma the parentheses only group, so `(x)` gives x itself, not a
                    // tuple.
                    if (!Peek().IsOp(","))
                    {
                        ExpectOp(")");
                        return first;
                    }
                    // `(a, b,)` is a tuple, and `(a,)` is a one-element tuple.
                    var items = new List<Expr> { first };
                    while (TryOp(","))
                    {
                        // A comma right before `)` ends the tuple, which is what makes `(a,)` a
                        // one-element tuple.
                        if (Peek().IsOp(")")) break;
                        items.Add(ParseExpression());
                    }
                    ExpectOp(")");
                    return new ListExpr(items, Line);
                }
                if (t.Text == "[")
                {
                    var items = new List<Expr>();
                    if (!TryOp("]"))
                    {
                        do
                        {
                            // This lets a list end with a comma, as in `[a, b,]`.
                            if (Peek().IsOp("]")) break;
                            items.Add(ParseExpression());
                        } while (TryOp(","));
                        ExpectOp("]");
                    }
                    return new ListExpr(items, Line);
                }
                break;
        }
        throw Error($"expected a value but found {t}");
    }
}
