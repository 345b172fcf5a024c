using System;
using System.Collections.Generic;

namespace CVNEngine.Script
{
    // Text tags are marked up inside the string itself: "{b}bold{/b}" "{color=#fff}" "{i}".
    // They are taken apart here in one place.
    // {{ is a literal brace.

    public abstract record TextToken;
    public sealed record TextRun(string Text) : TextToken;
    public sealed record TextTag(string Name, string? Value) : TextToken;
    public sealed record TextClose(string Name) : TextToken;

    public static class TextTags
    {
        // tags that open a span which a matching {/name} closes
        public static readonly HashSet<string> Paired = new()
        {
            "b","i","u","s","plain","color","size","font","alpha","k","outlinecolor","a","cps",
            "shader","noalt","alt","rb","rt",
        };
        public static readonly HashSet<string> Single = new() { "w","p","nw","fast","done","clear","space","vspace","image" };

        public static List<TextToken> Parse(string text)
        {
            var tokens = new List<TextToken>();
            var sb = new System.Text.StringBuilder();
            // Only non-empty runs are emitted, so an empty string parses to an empty list.
            void Flush() { if (sb.Length > 0) { tokens.Add(new TextRun(sb.ToString())); sb.Clear(); } }

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // "{{" stands for a single literal brace
                if (c == '{' && i + 1 < text.Length && text[i + 1] == '{') { sb.Append('{'); i++; continue; }
                if (c != '{') { sb.Append(c); continue; }

                // With no closing brace, the rest of the string, opening brace included, is kept
                // as plain text.
                int close = text.IndexOf('}', i + 1);
                if (close < 0) { sb.Append(text, i, text.Length - i); break; }

                string body = text.Substring(i + 1, close - i - 1);
                i = close;
                // Comments are dropped without a flush, so "a{#x}b" yields one run "ab".
                if (body.StartsWith('#')) continue;                       // comment
                Flush();
                if (body.StartsWith('/')) { tokens.Add(new TextClose(body[1..].Trim())); continue; }

                // Only the first '=' splits. The name is trimmed but the value is not, so "{color
                // = #fff}" gives the value " #fff".
                int eq = body.IndexOf('=');
                if (eq == 0) tokens.Add(new TextTag("=", body[1..]));                 // {=dialogue}: no open tag
                else if (eq > 0) tokens.Add(new TextTag(body[..eq].Trim(), body[(eq + 1)..]));
                else tokens.Add(new TextTag(body.Trim(), null));
            }
            Flush();
            return tokens;
        }

        // What the player actually reads: the words, with no tags and no braces.
        public static string Strip(string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var t in Parse(text)) if (t is TextRun r) sb.Append(r.Text);
            return sb.ToString();
        }

        // The tag problems found in a string: an unknown name or a closer with no opener.
        public static IEnumerable<string> Check(string text)
        {
            // Closers must match the most recent opener; openers still open at the end produce no
            // message.
            var open = new Stack<string>();
            foreach (var t in Parse(text))
            {
                if (t is TextTag tag)
                {
                    if (tag.Name == "=") continue;
                    if (Paired.Contains(tag.Name)) open.Push(tag.Name);
                    else if (!Single.Contains(tag.Name)) yield return "unknown text tag {" + tag.Name + "}";
                }
                else if (t is TextClose c && c.Name != "=")
                {
                    // A mismatch leaves the stack untouched: in "{b}{i}{/b}{/i}" only {/b} is
                    // reported, and {/i} then pops i.
                    if (open.Count == 0 || open.Peek() != c.Name) yield return $"{{/{c.Name}}} has no matching {{{c.Name}}}";
                    else open.Pop();
                }
            }
        }
    }
}
