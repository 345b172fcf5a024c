/*
 * Splits one line of script source into tokens, each with a kind and a 1-based column, and ends
 * the list with an End token. The first character of each token picks its branch: identifier,
 * number, quoted string, or else the operator table. Errors become a ScriptException carrying the
 * file and line the caller passes in.
 */
using System.Globalization;
using System.Text;

namespace CVNEngine.Script;

public static class Tokenizer
{
    // Longest first, so "==" is not read as two "=".
    private static readonly string[] Ops =
    {
        "==", "!=", "<=", ">=", "+=", "-=", "*=", "/=",
        "(", ")", "[", "]", ",", ":", ".", "=", "<", ">", "+", "-", "*", "/", "%", "$",
    };

    public static List<Token> Tokenize(string text, string file, int line, int startColumn = 0)
    {
        var tokens = new List<Token>();
        // Scanning starts at the 0-based startColumn, but stored columns are 1-based, so "x += 1"
        // gives x at 1, += at 3, 1 at 6 and End at 7.
        int i = startColumn;
        while (i < text.Length)
        {
            char ch = text[i];
            if (ch is ' ' or '\t') { i++; continue; }
            // This is checked only where a token could begin, so a '#' inside quotes stays part of
            // the string.
            if (ch == '#') break;                                   // a comment ends the line
            int column = i + 1;

            if (char.IsLetter(ch) || ch == '_')
            {
                int start = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                tokens.Add(new Token(TokenKind.Ident, text[start..i], 0, column));
                continue;
            }
            if (char.IsDigit(ch))
            {
                int start = i;
                // A dot joins the number only when a digit follows it, so "2." gives the number 2
                // and then the "." operator.
                while (i < text.Length && (char.IsDigit(text[i]) || (text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1]))))
                {
                    i++;
                }
                string number = text[start..i];
                tokens.Add(new Token(TokenKind.Number, number, double.Parse(number, CultureInfo.InvariantCulture), column));
                continue;
            }
            if (ch is '"' or '\'')
            {
                char quote = ch;
                i++;
                var result = new StringBuilder();
                bool closed = false;
                while (i < text.Length)
                {
                    char c = text[i];
                    // A backslash as the last character is appended as itself, and the string then
                    // counts as unclosed.
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char escaped = text[i + 1];
                        result.Append(escaped switch { 'n' => '\n', 't' => '\t', _ => escaped });
                        i += 2;
                        continue;
                    }
                    if (c == quote) { closed = true; i++; break; }
                    result.Append(c);
                    i++;
                }
                if (!closed) throw new ScriptException(file, line, "this text is missing its closing quote");
                tokens.Add(new Token(TokenKind.String, result.ToString(), 0, column));
                continue;
            }

            string? op = null;
            foreach (string candidate in Ops)
            {
                // Compares the candidate with the text at i without copying a substring.
                if (string.CompareOrdinal(text, i, candidate, 0, candidate.Length) == 0) { op = candidate; break; }
            }
            if (op == null) throw new ScriptException(file, line, $"unexpected character '{ch}'");
            tokens.Add(new Token(TokenKind.Op, op, 0, column));
            i += op.Length;
        }
        tokens.Add(new Token(TokenKind.End, "", 0, text.Length + 1));
        return tokens;
    }
}

/// <summary>Any problem with a script. Carries the file, line and what was wrong with it.</summary>
public class ScriptException : Exception
{
    public string File { get; }
    public int Line { get; }
    public string Reason { get; }

    /// <summary>
    /// The message puts the file and line before the reason, while Reason keeps the reason alone.
    /// </summary>
    public ScriptException(string file, int line, string reason) : base($"{file}:{line} {reason}")
    {
        File = file;
        Line = line;
        Reason = reason;
    }
}
