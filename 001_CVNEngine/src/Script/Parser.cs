/*
 * Turns one script file into a list of statements, using indentation to decide which lines belong
 * to which block. The constructor splits the source into indented lines and drops blank and '#'
 * lines. ParseFile then walks those lines with a shared cursor, _i. Each line is tokenized on its
 * own and read through a TokenReader. A header that ends in ':' makes its parser consume the
 * header line and then call a block parser. That block parser advances the same cursor over every
 * deeper line and leaves it on the first line at or above the parent's indentation. Besides story
 * statements, separate block readers handle transforms (ATL), layered images, screens, styles and
 * translations, and each applies the same rules for indentation and block endings.
 */
namespace CVNEngine.Script;

/// <summary>
/// Parses a game script into statements; blocks are given by indentation.
/// </summary>
public sealed class Parser
{
    /// <summary>Statement words that a plain line can't assign to without '$'.</summary>
    public static readonly HashSet<string> Keywords = new()
    {
        "define", "default", "label", "scene", "show", "hide", "with", "play",
        "stop", "pause", "jump", "call", "return", "if", "elif", "else",
        "menu", "image", "transform", "set", "give", "take", "buy", "shop",
        "map", "hotspot", "inventory", "pass", "queue", "voice", "screen", "style",
    };

    /// <summary>
    /// Prefixes of Character setting keywords,
    /// <c>who_color</c>, <c>ctc_color</c>, <c>namebox_font</c>...
    /// </summary>
    private static readonly string[] CharacterPrefixes =
        ["who_", "what_", "window_", "namebox_", "show_", "ctc", "cb_"];

    /// <summary>The other recognized Character keywords.</summary>
    private static readonly HashSet<string> CharacterExtras = new()
    {
        "dynamic", "condition", "callback", "screen", "mode", "voice_tag",
        "interact", "advance", "multiple", "retain", "name_only", "statement_name",
    };

    /// <summary>
    /// Words that end the image name and attributes of a <c>show</c>
    /// statement, so in <c>show mei smile at left</c> the attributes stop
    /// at <c>at</c>.
    /// </summary>
    private static readonly HashSet<string> ShowWords = new()
    {
        "at", "as", "behind", "zorder", "onlayer", "with",
    };

    /// <summary>
    /// Goes into every SourcePos and ScriptException, so that each error names the script file as
    /// well as the line.
    /// </summary>
    private readonly string _file;
    /// <summary>
    /// Holds only lines that have content, in source order, each with its count of leading spaces,
    /// its text without trailing whitespace, and its 1-based source line number.
    /// </summary>
    private readonly List<RawLine> _lines = new();
    private readonly ISet<string> _pluginCommands;
    /// <summary>
    /// Cursor into _lines that every parse method shares. A method that consumes a line advances
    /// it, and a block reader stops on the first line that is not deeper than its parent, leaving
    /// _i there for the caller to continue from.
    /// </summary>
    private int _i;

    /// <summary>
    /// The line splitting runs here, before any parsing, so a tab in the indentation raises its
    /// error as soon as the parser is constructed.
    /// </summary>
    public Parser(string file, string source, ISet<string>? pluginCommands = null)
    {
        _file = file;
        // Plugin commands: words registered by installed plugins, parsed as
        // statements that call into the plugin's code.
        _pluginCommands = pluginCommands ?? new HashSet<string>();
        // Converting "\r\n" first keeps a trailing '\r' out of each line's text; lines are then
        // split on '\n' only.
        var raw = source.Replace("\r\n", "\n").Split('\n');
        for (var n = 0; n < raw.Length; n++)
        {
            var text = raw[n];
            var indent = 0;
            // Counts leading spaces, and throws at the first tab in that leading run, so
            // indentation width is always a plain count of spaces. For example, "    show mei"
            // gives indent 4 and body "show mei".
            while (indent < text.Length && (text[indent] == ' ' || text[indent] == '\t'))
            {
                if (text[indent] == '\t')
                    throw new ScriptException(file, n + 1, "use spaces for indentation, not tabs");
                indent++;
            }
            var body = text[indent..];
            // Empty lines and lines whose first non-space character is '#' are dropped completely,
            // so they never end or split a block. A '#' later in the line stays in the text.
            if (body.Length == 0 || body.StartsWith('#')) continue;
            // n is 0-based, so n + 1 is the line number that appears in error messages.
            _lines.Add(new RawLine(indent, body.TrimEnd(), n + 1));
        }
    }

    // ------------- statements -------------

    public List<Stmt> ParseFile()
    {
        // Resetting the cursor lets ParseFile run again on the same parser and start from the
        // first line.
        _i = 0;
        var result = new List<Stmt>();
        while (_i < _lines.Count)
        {
            var line = _lines[_i];
            // Any indented line that reaches the top level was not consumed by a block, so there
            // is no header it could belong to.
            if (line.Indent != 0)
                throw new ScriptException(_file, line.Number, "this line is indented but isn't inside a block");
            // ParseStatement advances _i past its own line and past any block it owns, which
            // guarantees that this loop moves forward.
            result.Add(ParseStatement(0));
        }
        return result;
    }

    /// <summary>An indented block following a line ending in ':'.</summary>
    private List<Stmt> ParseBlock(int parentIndent, int headerLine)
    {
        // The first line after the header sets the block's indentation. If that line is not deeper
        // than the parent, the header has no body, and the error is reported on the header's line.
        if (_i >= _lines.Count || _lines[_i].Indent <= parentIndent)
            throw new ScriptException(_file, headerLine, "a line ending in ':' must be followed by an indented block");
        var blockIndent = _lines[_i].Indent;
        var stmts = new List<Stmt>();
        // The block ends at the first line at or above the parent's indentation. A deeper line
        // that does not match blockIndent is an error, not a nested block, because nesting only
        // starts from a header that calls a block parser. Example: with a header at 0 and a body
        // at 4, a stray line at 8 throws "expected 4 spaces".
        while (_i < _lines.Count && _lines[_i].Indent > parentIndent)
        {
            if (_lines[_i].Indent != blockIndent)
                throw new ScriptException(_file, _lines[_i].Number, $"inconsistent indentation (expected {blockIndent} spaces)");
            stmts.Add(ParseStatement(blockIndent));
        }
        return stmts;
    }

    /// <summary>
    /// Tokens never cross lines, because each RawLine is tokenized separately. The reader carries
    /// the file and line so its errors point at the right place.
    /// </summary>
    private TokenReader Reader(RawLine line) =>
        new(Tokenizer.Tokenize(line.Text, _file, line.Number), _file, line.Number);

    /// <summary>
    /// Looks ahead to the last real token without consuming anything. ParseMenu uses it to tell
    /// choices, which end in ':', apart from the prompt line.
    /// </summary>
    private static bool EndsWithColon(TokenReader r)
    {
        var save = r.Pos;
        while (!r.AtEnd) r.Next();
        // Reading to the end leaves the reader at the end-of-line position, so stepping back once
        // lands on the line's last token.
        r.Pos--; // end-of-line token
        var result = r.Peek().IsOp(":");
        // Restoring Pos leaves the caller's reader exactly where it was before the check.
        r.Pos = save;
        return result;
    }

    private Stmt ParseStatement(int indent)
    {
        // The header line is consumed before dispatch, so any block parser called below finds _i
        // already on the first body line.
        var line = _lines[_i++];
        var r = Reader(line);
        var pos = new SourcePos(_file, line.Number);
        var first = r.Peek();

        // Bare dialogue: "Mei" "Hello!"
        if (first.Kind == TokenKind.String) return ParseSay(r, pos);

        // $ code line
        if (first.IsOp("$"))
        {
            // After '$' the keyword check is skipped, so "$ define = 1" assigns to a variable
            // named define. Anything that is not an assignment is parsed as a bare expression
            // statement, such as a call.
            r.Next();
            if (IsAssignment(r, 0, true))
                return ParseAssign(r, pos);
            var expr = r.ParseExpression();
            r.ExpectEnd();
            return new ExprStmt(expr, pos);
        }

        // Python lines belong to the VN framework; this engine runs Python-free games
        if (first.Kind == TokenKind.Ident &&
            ((first.Text == "python" && r.Peek(1).IsOp(":")) ||
             (first.Text == "init" && (r.Peek(1).Text == "python" || r.Peek(2).Text == "python"))))
            throw r.Error("this engine has no Python: put code in C# files in the game's code/ folder, and call it with $ lines (see the docs)");

        // Past this point the line must start with an identifier; a number or an operator at the
        // start is an error.
        if (first.Kind != TokenKind.Ident)
            throw r.Error($"a line can't start with {first}");

        // Assignment without $ ("mei_mood = 2") as long as it doesn't start a
        // statement keyword (define x = 1, default hp = 100, set x = 1)
        if (IsAssignment(r, 0))
            return ParseAssign(r, pos);

        switch (first.Text)
        {
            // Screens and styles have their own block syntax. They receive the indent and header
            // line number so they can read and report on their blocks.
            case "screen": return new ScreenStmt(ParseScreen(r, pos, indent, line.Number), pos);
            case "style": return new StyleStmt(ParseStyle(r, pos, indent, line.Number), pos);

            case "define":
                return ParseDefine(r, pos);
            case "default":
            {
                // default reads a dotted name, '=', and one expression; nothing may follow the
                // expression.
                r.Next();
                var name = r.ReadDotted("a variable name");
                r.ExpectOp("=");
                var value = r.ParseExpression();
                r.ExpectEnd();
                return new DefaultStmt(name, value, pos);
            }

            case "label":
            {
                // A label takes just a name and ':'; its body is every line indented under it,
                // read by ParseBlock.
                r.Next();
                var name = r.ExpectIdent("a label name");
                r.ExpectOp(":");
                r.ExpectEnd();
                var body = ParseBlock(indent, line.Number);
                return new LabelStmt(name, body, pos);
            }

            case "scene":
            {
                r.Next();
                string? layer = null;
                ShowStmt? immediate = null;
                // Optional layer first, then an optional image (or an
                // expression), then optional tags and the transition
                if (r.TryIdent("onlayer"))
                    layer = r.ExpectIdent("a layer name");
                if (!r.AtEnd && !r.Peek().IsIdent("with") && !r.Peek().IsOp(":"))
                    immediate = ParseShowRest(r, pos, indent, line.Number);
                else if (r.TryOp(":"))
                    throw r.Error("scene needs an image before ':'");
                // ParseShowRest has already consumed the rest of the line, including any "with"
                // clause, so ParseWith and ExpectEnd only apply when there is no image.
                var transition = immediate?.Transition ?? ParseWith(r);
                if (immediate == null)
                    r.ExpectEnd();
                // An onlayer given right after "scene" takes priority over one written among the
                // image's own clauses.
                return new SceneStmt(immediate, layer ?? immediate?.Layer, transition, pos);
            }

            // Two tokens of lookahead: "show screen inventory" becomes a screen command, while
            // "show screen" on its own falls through to the plain cases, where "screen" is read as
            // an image or label name.
            case "show" or "hide" or "call" when r.Peek(1).IsIdent("screen") && r.Peek(2).Kind == TokenKind.Ident:
                return ParseScreenCmd(r, pos);

            case "show":
                r.Next();
                return ParseShowRest(r, pos, indent, line.Number);

            case "hide":
            {
                r.Next();
                // Only the first name is kept. The tag words after it are skipped until "with" or
                // "onlayer", so "hide mei happy onlayer overlays with dissolve" gives mei,
                // overlays and dissolve.
                var name = r.ExpectIdent("an image name");
                // tag names, an optional layer, then an optional transition
                // ("hide mei onlayer overlays with dissolve")
                while (r.Peek().Kind == TokenKind.Ident &&
                    !r.Peek().IsIdent("with") && !r.Peek().IsIdent("onlayer"))
                    r.Next();
                string? hideLayer = null;
                if (r.TryIdent("onlayer"))
                    hideLayer = r.ExpectIdent("a layer name");
                var transition = ParseWith(r);
                r.ExpectEnd();
                return new HideStmt(name, hideLayer, transition, pos);
            }

            case "call":
            {
                // call takes a bare label name only; any argument after the name fails at
                // ExpectEnd.
                r.Next();
                var name = r.ExpectIdent("a label name");
                r.ExpectEnd();
                return new CallStmt(name, pos);
            }

            case "with":
            {
                r.Next();
                var trans = r.ParseExpression();
                r.ExpectEnd();
                return new WithStmt(trans, pos);
            }

            // window and nvl count as statements only when followed by one of these four actions.
            // Two of the eight pairings are rejected with a message that points to the valid form.
            case "window" or "nvl" when r.Peek(1).Kind == TokenKind.Ident && r.Peek(1).Text is "clear" or "show" or "hide" or "auto":
            {
                var target = r.Next().Text;
                var action = r.Next().Text;
                if (target == "window" && action == "clear")
                    throw r.Error("use nvl clear (window clear isn't a statement)");
                if (target == "nvl" && action == "auto")
                    throw r.Error("use window auto (nvl auto isn't a statement)");
                var transition = ParseWith(r);
                r.ExpectEnd();
                return new WindowStmt(target, action, transition, pos);
            }

            case "image":
                return ParseImage(r, pos, indent, line.Number);
            case "layeredimage":
                return ParseLayeredImage(r, pos, indent, line.Number);
            // translate is a statement only when two identifiers follow, the language and either a
            // line id or "strings".
            case "translate" when r.Peek(1).Kind == TokenKind.Ident && r.Peek(2).Kind == TokenKind.Ident:
                return ParseTranslate(r, pos, indent, line.Number);
            case "transform":
                return ParseTransform(r, pos, indent, line.Number);

            case "play" or "queue":
            {
                // play and queue share the same parsing; the first word only sets the queue flag.
                var queue = r.Next().Text == "queue";
                var channel = r.ExpectIdent("a channel, like music or sound");
                // a file name, or an expression such as a list of tracks
                var tracks = ParseAudioFiles(r);
                // The options are nullable, so leaving one out stays distinct from giving it as
                // zero. Options can come in any order, and a repeated one overwrites the earlier
                // value. Example: "play music theme fadein 1.5 loop" gives tracks theme, fadein
                // 1.5, loop true and if_changed false.
                double? fadein = null, fadeout = null, vol = null;
                bool? loopTrack = null;
                var changed = false;
                while (!r.AtEnd)
                {
                    if (r.TryIdent("fadein")) fadein = NumberArg(r);
                    else if (r.TryIdent("fadeout")) fadeout = NumberArg(r);
                    else if (r.TryIdent("volume")) vol = NumberArg(r);
                    else if (r.TryIdent("loop")) loopTrack = true;
                    else if (r.TryIdent("noloop")) loopTrack = false;
                    else if (r.TryIdent("if_changed")) changed = true;
                    else throw r.Error($"unexpected {r.Peek()} (play takes fadein, fadeout, volume, loop, noloop, if_changed)");
                }
                return new PlayStmt(channel, tracks, fadein, fadeout, loopTrack, changed, vol, queue, pos);
            }
            case "voice":
            {
                r.Next();
                // "voice sustain" has no file; it produces a VoiceStmt with a null file and the
                // sustain flag set.
                if (r.TryIdent("sustain"))
                {
                    r.ExpectEnd();
                    return new VoiceStmt(null, true, pos);
                }
                var file = ParseAudioFiles(r);
                r.ExpectEnd();
                return new VoiceStmt(file, false, pos);
            }
            case "stop":
            {
                r.Next();
                var channel = r.ExpectIdent("a channel, like music or sound");
                double? fade = null;
                // stop accepts only one option, fadeout, and it must be a number literal of
                // seconds.
                if (r.TryIdent("fadeout")) fade = NumberArg(r);
                r.ExpectEnd();
                return new StopStmt(channel, fade, pos);
            }
            case "pause":
            {
                r.Next();
                // With nothing after "pause" the duration is null; otherwise one expression gives
                // it.
                var duration = r.AtEnd ? null : r.ParseExpression();
                r.ExpectEnd();
                return new PauseStmt(duration, pos);
            }
            case "jump":
            {
                r.Next();
                var name = r.ExpectIdent("a label name");
                r.ExpectEnd();
                return new JumpStmt(name, pos);
            }
            case "return":
                r.Next();
                r.ExpectEnd();
                return new ReturnStmt(pos);

            case "if":
                return ParseIf(r, pos, indent, line.Number);
            case "elif" or "else":
                throw r.Error($"'{first.Text}' must come right after an 'if' block at the same indentation");

            case "menu":
                return ParseMenu(r, pos, indent, line.Number);

            case "set":
                // Offset 1 skips the word "set" itself, so the keyword check does not apply and
                // "set" is consumed only once the assignment shape is confirmed.
                if (IsAssignment(r, 1))
                {
                    r.Next(); // set
                    return ParseAssign(r, pos);
                }
                throw r.Error("expected something like: set mei_mood += 1");

            case "give" or "take":
            {
                // give and take share their syntax. The quantity expression is optional and is
                // null when the line ends after the item id.
                var verb = r.Next().Text;
                var item = r.ExpectIdent("an item id");
                var qty = r.AtEnd ? null : r.ParseExpression();
                r.ExpectEnd();
                return verb == "give" ? new GiveStmt(item, qty, pos) : new TakeStmt(item, qty, pos);
            }
            case "buy":
            {
                r.Next();
                var item = r.ExpectIdent("an item id");
                Expr? price = null;
                // The price is optional and must be written as "price = expr" after the item id.
                if (r.TryIdent("price"))
                {
                    r.ExpectOp("=");
                    price = r.ParseExpression();
                }
                r.ExpectEnd();
                return new BuyStmt(item, price, pos);
            }
            case "shop":
                // Without braces, shopId is scoped to the whole switch block, so no other case can
                // declare a variable with that name.
                r.Next();
                var shopId = r.ExpectIdent("a shop id");
                r.ExpectEnd();
                return new ShopStmt(shopId, pos);
            case "map":
            {
                r.Next();
                var map = r.ExpectIdent("a map id");
                string? goal = null;
                // The goal area is optional and is introduced by the word "goal".
                if (r.TryIdent("goal")) goal = r.ExpectIdent("an area id");
                r.ExpectEnd();
                return new MapStmt(map, goal, pos);
            }
            case "hotspot":
            {
                r.Next();
                var hotspotId = r.ExpectIdent("a hotspot id");
                // A quoted string after the id becomes the hover text; otherwise the hover text is
                // null.
                var hoverText = r.Peek().Kind == TokenKind.String ? r.Next().Text : null;
                r.ExpectEnd();
                return new HotspotStmt(hotspotId, hoverText, pos);
            }
            case "inventory":
                r.Next();
                r.ExpectEnd();
                return new InventoryStmt(pos);
            case "pass":
                r.Next();
                r.ExpectEnd();
                return new PassStmt(pos);

            default:
                // Dialogue is tested before plugin commands. A plugin word followed by exactly one
                // string, such as cmd "x", is therefore read as dialogue spoken by cmd.
                if (LooksLikeSay(r)) return ParseSay(r, pos);

                // A statement registered by an installed plugin: the
                // plugin's code is called with the evaluated arguments.
                if (_pluginCommands.Contains(first.Text))
                {
                    r.Next();
                    var args = new List<Expr>();
                    // Arguments are full expressions, and the commas between them are optional;
                    // each comma is skipped if present.
                    while (!r.AtEnd) { args.Add(r.ParseExpression()); r.TryOp(","); }
                    return new PluginStmt(first.Text, args, pos);
                }

                throw r.Error($"unknown statement '{first.Text}'");
        }
    }

    /// <summary>
    /// Accepts only a number literal token, not an expression, and returns its value as seconds.
    /// </summary>
    private static double NumberArg(TokenReader r)
    {
        var t = r.Next();
        if (t.Kind != TokenKind.Number) throw r.Error($"expected a number of seconds but found {t}");
        return t.Number;
    }

    // "with" clauses are optional
    private static Expr? ParseWith(TokenReader r) => r.TryIdent("with") ? r.ParseExpression() : null;

    /// <summary>name (".field")* (assignment operator) ?</summary>
    private static bool IsAssignment(TokenReader r, int offset, bool allowKeywords = false)
    {
        var i = offset;
        if (r.Peek(i).Kind != TokenKind.Ident) return false;
        // At the start of a plain line, don't treat keywords as variables
        // ("define enemy_hp = 0" must go to its own handler, not create a
        // variable called "define"). With allowKeywords ($ lines) any name
        // is fine.
        if (offset == 0 && !allowKeywords && Keywords.Contains(r.Peek(i).Text)) return false;
        i++;
        while (r.Peek(i).IsOp(".") && r.Peek(i + 1).Kind == TokenKind.Ident) i += 2;
        var t = r.Peek(i);
        return t.Kind == TokenKind.Op && t.Text is "=" or "+=" or "-=" or "*=" or "/=";
    }

    private static AssignStmt ParseAssign(TokenReader r, SourcePos pos)
    {
        var name = r.ReadDotted("a variable name");
        // The operator is the one IsAssignment has already confirmed, so it is taken as it stands.
        var op = r.Next().Text;
        var value = r.ParseExpression();
        r.ExpectEnd();
        return new AssignStmt(name, op, value, pos);
    }

    /// <summary>
    /// The audio argument of a line: a bare (possibly dotted) name, or any
    /// other expression, such as a list literal in brackets.
    /// </summary>
    private static Expr ParseAudioFiles(TokenReader r)
    {
        // Anything that is not an identifier, such as a string literal or a bracketed list, goes
        // through the expression parser. A bare identifier is read as one dotted sound name.
        if (r.Peek().Kind != TokenKind.Ident) return r.ParseExpression();
        return new NameExpr(r.ReadDotted("a sound name"), r.Line);
    }

    /// <summary>
    /// Dialogue with a speaker: one or more names (the speaker, then its
    /// attributes) followed by a single string at the end of the line
    /// ("mei happy "Hello!"").
    /// </summary>
    private static bool LooksLikeSay(TokenReader r)
    {
        // Counts the leading identifiers; the line matches only when they are followed by exactly
        // one string that ends the line. Example: mei happy "Hello!" gives i = 2, a string at 2
        // and the end at 3, so it matches. Adding "with dissolve" after the string makes it fail.
        var i = 0;
        while (r.Peek(i).Kind == TokenKind.Ident) i++;
        return i >= 1 && r.Peek(i).Kind == TokenKind.String &&
               r.Peek(i + 1).Kind == TokenKind.End;
    }

    /// <summary>
    /// Bare dialogue: two strings for a named line ("Mei" "Hello"), one for
    /// narration or to continue the previous speaker.
    /// </summary>
    private static SayStmt ParseSay(TokenReader r, SourcePos pos)
    {
        // In the quoted-speaker form, the true flag marks that the speaker was given as literal
        // text rather than as an identifier.
        if (r.Peek().Kind == TokenKind.String)
        {
            var first = r.Next().Text;
            if (r.Peek().Kind == TokenKind.String)
            {
                var text = r.Next().Text;
                r.ExpectEnd();
                return new SayStmt(first, true, Array.Empty<string>(), text, pos);
            }
            r.ExpectEnd();
            return new SayStmt(null, false, Array.Empty<string>(), first, pos);
        }
        // In the identifier form, the first word is the speaker and every following identifier is
        // an attribute, up to the closing string.
        var speaker = r.Next().Text;
        var attrs = new List<string>();
        while (r.Peek().Kind == TokenKind.Ident) attrs.Add(r.Next().Text);
        var line = r.ExpectString("the line of dialogue");
        r.ExpectEnd();
        return new SayStmt(speaker, false, attrs, line, pos);
    }

    private Stmt ParseDefine(TokenReader r, SourcePos pos)
    {
        r.Next(); // define
        // Reads the same dotted name, '=' and expression as any other define; only the two special
        // values below are changed afterwards.
        var name = r.ReadDotted("a name");
        r.ExpectOp("=");
        var value = r.ParseExpression();
        r.ExpectEnd();

        // Two special right-hand sides:
        //   define c = Character("Mei", color="#c8ffc8", who_bold=True)
        //   define menu = nvl_menu    (choices that appear along the dialogue)
        if (value is CallExpr call && call.Function == "Character")
        {
            // The display name is the first positional argument; a call with no positional
            // arguments is rejected.
            if (call.Args.Count < 1) throw r.Error("Character needs a display name, like Character(\"Mei\")");
            string? color = null, image = null;
            var nvl = false;
            var settings = new Dictionary<string, Expr>();
            foreach (var (key, val) in call.Named)
            {
                switch (key)
                {
                    case "color":
                        // color and image must be string literals. A variable or any other
                        // expression makes the "as string" result null, and the ?? throws.
                        color = (val as LiteralExpr)?.Value as string ?? throw r.Error("color must be text like \"#e0483e\"");
                        break;
                    case "image":
                        image = (val as LiteralExpr)?.Value as string ?? throw r.Error("image must be text like \"mei\"");
                        break;
                    case "kind":
                        // kind only turns the NVL flag on for the bare name nvl or the text "nvl";
                        // any other value leaves it false, with no error.
                        nvl = (val as NameExpr)?.Name == "nvl" || (val as LiteralExpr)?.Value as string == "nvl";
                        break;
                    case "who_color":
                        color = (val as LiteralExpr)?.Value as string ?? throw r.Error("who_color must be text like \"#e0483e\"");
                        break;
                    default:
                        // Per-character styling, applied when this character speaks:
                        // who_* styles the name tag, what_* the dialogue text,
                        // window_*/namebox_*/show_* this window, ctc* the
                        // continue marker, cb_* the speech bubble, plus the
                        // loose keywords below.
                        if (CharacterPrefixes.Any(key.StartsWith) || CharacterExtras.Contains(key))
                            settings[key] = val;
                        else
                            throw r.Error($"Character doesn't know the setting '{key}' (use color, image, kind, or a who_/what_/window_ style like what_color)");
                        break;
                }
            }
            // The image tag defaults to the defined name, so define m = Character("Mei") gets
            // image "m". Settings become null when there are none.
            return new DefineCharacterStmt(name, call.Args[0], color, image ?? name, pos, nvl,
                settings.Count > 0 ? settings : null);
        }
        // For "define menu = nvl_menu" or "= menu", the bare name is replaced with a text literal
        // of that name, so the stored value is the mode's name and not a name expression.
        if (name == "menu" && value is NameExpr menuKind && menuKind.Name is "nvl_menu" or "menu")
            value = new LiteralExpr(menuKind.Name, pos.Line);
        return new DefineStmt(name, value, pos);
    }

    private Stmt ParseIf(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        // Example: "if x:" followed by "elif y:" and "else:" at the same indent gives three
        // branches; the else branch has a null condition.
        r.Next(); // if
        var branches = new List<IfBranch>();
        var condition = r.ParseExpression();
        r.ExpectOp(":");
        r.ExpectEnd();
        branches.Add(new IfBranch(condition, ParseBlock(indent, lineNo)));

        // Only lines at exactly the if's own indentation can continue the chain, and the first
        // line that is neither elif nor else ends it.
        while (_i < _lines.Count && _lines[_i].Indent == indent)
        {
            var header = _lines[_i];
            var hr = Reader(header);
            // The header reader is built without moving _i; _i advances only when the line is an
            // elif or an else, so any other line stays for the caller.
            if (hr.Peek().IsIdent("elif"))
            {
                _i++;
                hr.Next();
                var cond = hr.ParseExpression();
                hr.ExpectOp(":");
                hr.ExpectEnd();
                branches.Add(new IfBranch(cond, ParseBlock(indent, header.Number)));
            }
            else if (hr.Peek().IsIdent("else"))
            {
                _i++;
                hr.Next();
                hr.ExpectOp(":");
                hr.ExpectEnd();
                branches.Add(new IfBranch(null, ParseBlock(indent, header.Number)));
                // else always ends the chain. A later elif at the same indent reaches
                // ParseStatement on its own and raises the "must come right after an 'if'" error.
                break;
            }
            else break;
        }
        return new IfStmt(branches, pos);
    }

    private Stmt ParseMenu(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        r.Next(); // menu
        r.ExpectOp(":");
        r.ExpectEnd();

        // The menu reads its own block rather than calling ParseBlock, because its lines are
        // choices and a prompt, not statements.
        if (_i >= _lines.Count || _lines[_i].Indent <= indent)
            throw new ScriptException(_file, lineNo, "a menu needs indented choices");
        var choiceIndent = _lines[_i].Indent;
        SayStmt? intro = null;
        var choices = new List<MenuChoice>();
        while (_i < _lines.Count && _lines[_i].Indent > indent)
        {
            var line = _lines[_i];
            if (line.Indent != choiceIndent)
                throw new ScriptException(_file, line.Number, $"inconsistent indentation (expected {choiceIndent} spaces)");
            var lineReader = Reader(line);

            // A bare line (no ':') is the menu's prompt
            if (!EndsWithColon(lineReader))
            {
                // The prompt, a line with no trailing ':', is allowed only as the first line of
                // the menu. It is parsed as dialogue, so it can be narration or have a speaker.
                if (choices.Count > 0 || intro != null)
                    throw lineReader.Error("menu choices must end with ':'");
                _i++;
                intro = ParseSay(lineReader, new SourcePos(_file, line.Number));
                continue;
            }

            _i++;
            // Choice shape: the text, then an optional "if condition", then ':'. The body is the
            // block indented under the choice line.
            var text = lineReader.ExpectString("the choice text");
            Expr? condition = null;
            if (lineReader.TryIdent("if")) condition = lineReader.ParseExpression();
            lineReader.ExpectOp(":");
            lineReader.ExpectEnd();
            var body = ParseBlock(choiceIndent, line.Number);
            choices.Add(new MenuChoice(text, condition, body, new SourcePos(_file, line.Number)));
        }
        // A menu holding only a prompt is rejected, and the error is reported on the "menu:" line.
        if (choices.Count == 0)
            throw new ScriptException(_file, lineNo, "a menu needs at least one choice");
        return new MenuStmt(intro, choices, pos);
    }

    /// <summary>
    /// The part of show/scene after the keyword: an image name with its
    /// attributes (words, or "-"-joined ones), text "...", or
    /// expression EXPR; then at, as, behind, zorder, onlayer and with
    /// clauses, e.g. show mei smile at left behind dog as mei_b zorder 2;
    /// and an optional transform block after ':'.
    /// </summary>
    private ShowStmt ParseShowRest(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        string name;
        var attrs = new List<string>();
        Expr? expression = null;
        var wordForm = false;
        // "show expression EXPR" takes its image from an expression. The name stays empty until
        // the tag is decided below.
        if (r.TryIdent("expression"))
        {
            expression = r.ParseExpression();
            name = "";
        }
        else
        {
            // Requires a string straight after "text", so an image actually named text with
            // attributes still takes the normal path. The Text call is always given size 42.
            if (r.Peek().Kind == TokenKind.Ident && r.Peek().Text == "text" && r.Peek(1).Kind == TokenKind.String)
            {
                // "show text "x" with title_text" sugar for a Text displayable
                r.Next();
                var textExpr = r.ParseExpression();
                expression = new CallExpr("Text", new[] { textExpr },
                    new Dictionary<string, Expr> { ["size"] = new LiteralExpr(42.0, pos.Line) }, pos.Line);
                name = "";
                wordForm = true;
            }
            else
            {
                name = r.ExpectIdent("an image name");
                // Attributes run until a word from ShowWords or until the next token is not an
                // identifier.
                while (r.Peek().Kind == TokenKind.Ident && !ShowWords.Contains(r.Peek().Text))
                    attrs.Add(r.Next().Text);
                // "pose1 - eyesclosed": a "-" before a word keeps it as a "-word" attribute
                while (r.Peek().IsOp("-") && r.Peek(1).Kind == TokenKind.Ident)
                {
                    r.Next();
                    attrs.Add("-" + r.Next().Text);
                    while (r.Peek().Kind == TokenKind.Ident && !ShowWords.Contains(r.Peek().Text))
                        attrs.Add(r.Next().Text);
                }
            }
        }
        var atList = new List<Expr>();
        string? tag = null;
        var behind = new List<string>();
        Expr? zorder = null;
        string? showLayer = null;
        Expr? trans = null;
        // Clauses may come in any order and may repeat. Each "at" adds to atList and each "behind"
        // adds to the behind list, while as, zorder, onlayer and with keep their last value.
        while (!r.AtEnd && !r.Peek().IsOp(":"))
        {
            if (r.TryIdent("at"))
            {
                do { atList.Add(r.ParseExpression()); } while (r.TryOp(","));
            }
            else if (r.TryIdent("as"))
                tag = r.ExpectIdent("a tag name");
            else if (r.TryIdent("behind"))
            {
                do { behind.Add(r.ExpectIdent("an image tag")); } while (r.TryOp(","));
            }
            else if (r.TryIdent("zorder"))
                zorder = r.ParseExpression();
            else if (r.TryIdent("onlayer"))
                showLayer = r.ExpectIdent("a layer name");
            else if (r.TryIdent("with"))
                trans = r.ParseExpression();
            else throw r.Error($"unexpected {r.Peek()} (expected at, as, behind, zorder, onlayer or with)");
        }
        // Expression shows need a tag to address them. Without "as", the tag is "text" for the
        // text form and "expression" otherwise, and the name becomes the tag. Example: "show
        // expression bg_var as bg" gets the name bg.
        if (expression != null && tag is null)
            tag = wordForm ? "text" : "expression";
        if (expression != null) name = tag!;
        AtlBlock? atl = null;
        // A trailing ':' opens a transform block, read relative to the statement's own
        // indentation.
        if (r.TryOp(":"))
        {
            r.ExpectEnd();
            atl = ParseAtlBlock(indent, lineNo);
        }
        else
            r.ExpectEnd();
        return new ShowStmt(name, attrs, expression, atList, tag, behind, zorder, showLayer, atl, trans, pos);
    }

    /// <summary>
    /// image name words = expression, or image name words: followed by an
    /// indented transform block.
    /// </summary>
    private Stmt ParseImage(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        r.Next(); // image
        // All leading words form the name, joined by single spaces, so "image bg room =
        // "room.png"" defines "bg room".
        var words = new List<string> { r.ExpectIdent("an image name") };
        while (r.Peek().Kind == TokenKind.Ident) words.Add(r.Next().Text);
        var name = string.Join(' ', words);
        // The ':' form builds the image from a transform block with no expression; the '=' form
        // has an expression and no block.
        if (r.TryOp(":"))
        {
            r.ExpectEnd();
            return new ImageStmt(name, null, ParseAtlBlock(indent, lineNo), pos);
        }
        r.ExpectOp("=");
        var expr = r.ParseExpression();
        r.ExpectEnd();
        return new ImageStmt(name, expr, null, pos);
    }

    /// <summary>
    /// transform name(param, speed = 1): followed by an indented block of
    /// pauses, warpers and properties:
    ///     linear 0.5 alpha 0.5 xpos 0.2
    /// Parameters may have default values.
    /// </summary>
    private Stmt ParseTransform(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        r.Next(); // transform
        var name = r.ExpectIdent("a transform name");
        // parameters, each with an optional default value
        var parms = new List<TransformParam>();
        // Short-circuit: no parentheses and "()" both leave parms empty. Otherwise names are read,
        // each with an optional "= default", separated by commas.
        if (r.TryOp("(") && !r.TryOp(")"))
        {
            do
            {
                var p = r.ExpectIdent("a parameter name");
                Expr? defValue = null;
                if (r.TryOp("=")) defValue = r.ParseExpression();
                parms.Add(new TransformParam(p, defValue));
            } while (r.TryOp(","));
            r.ExpectOp(")");
        }
        r.ExpectOp(":");
        r.ExpectEnd();
        var body = ParseAtlBlock(indent, lineNo);
        return new TransformStmt(new TransformDef(name, parms, body, pos), pos);
    }

    /// <summary>Indented transform lines: 'pause', warpers and properties.</summary>
    private AtlBlock ParseAtlBlock(int parentIndent, int headerLine)
    {
        if (_i >= _lines.Count || _lines[_i].Indent <= parentIndent)
            throw new ScriptException(_file, headerLine, "a line ending in ':' must be followed by an indented block");
        // Same block rules as ParseBlock: the first deeper line sets the indentation, and every
        // line up to the first line at or above the parent must match it.
        var atlIndent = _lines[_i].Indent;
        var stmts = new List<AtlStmt>();
        while (_i < _lines.Count && _lines[_i].Indent > parentIndent)
        {
            var line = _lines[_i];
            if (line.Indent != atlIndent)
                throw new ScriptException(_file, line.Number, $"inconsistent indentation (expected {atlIndent} spaces)");
            _i++;
            var stmt = ParseAtlLine(line, atlIndent);
            // 'parallel' (and 'choice') siblings in a row are one block
            if (stmt is AtlParallel p && stmts.Count > 0 && stmts[^1] is AtlParallel prev)
                stmts[^1] = new AtlParallel(prev.Branches.Concat(p.Branches).ToList(), prev.Pos);
            else if (stmt is AtlChoice c && stmts.Count > 0 && stmts[^1] is AtlChoice prevC)
                stmts[^1] = new AtlChoice(prevC.Options.Concat(c.Options).ToList(), prevC.Pos);
            else
                stmts.Add(stmt);
        }
        return new AtlBlock(stmts);
    }

    private AtlStmt ParseAtlLine(RawLine line, int indent)
    {
        var r = Reader(line);
        var pos = new SourcePos(_file, line.Number);
        var first = r.Peek();

        // A bare number: pause for that many seconds
        if (first.Kind == TokenKind.Number && r.Peek(1).Kind == TokenKind.End)
        {
            var dur = r.ParseExpression();
            r.ExpectEnd();
            return new AtlPause(dur, pos);
        }
        // A quoted image: switch the image shown at this point of the chain
        if (first.Kind == TokenKind.String)
        {
            var img = r.ParseExpression();
            r.ExpectEnd();
            return new AtlImage(img, pos);
        }
        if (first.Kind != TokenKind.Ident)
            throw r.Error($"a transform line can't start with {first}");

        switch (first.Text)
        {
            case "pause":
            {
                r.Next();
                var dur = r.ParseExpression();
                r.ExpectEnd();
                return new AtlPause(dur, pos);
            }
            case "repeat":
            {
                r.Next();
                // repeat takes an optional count expression; with nothing after it, the count is
                // null.
                var times = r.AtEnd ? null : r.ParseExpression();
                r.ExpectEnd();
                return new AtlRepeat(times, pos);
            }
            case "block":
            {
                r.Next();
                r.ExpectOp(":");
                r.ExpectEnd();
                return new AtlBlockStmt(ParseAtlBlock(indent, line.Number), pos);
            }
            case "parallel":
            {
                r.Next();
                r.ExpectOp(":");
                r.ExpectEnd();
                // Each parallel line holds one branch; ParseAtlBlock joins adjacent ones into a
                // single node.
                return new AtlParallel(new[] { ParseAtlBlock(indent, line.Number) }, pos);
            }
            case "choice":
            {
                r.Next();
                // The weight defaults to 1.0 and, when given, must be a number literal placed
                // before the ':'.
                var weight = 1.0;
                if (!r.Peek().IsOp(":"))
                {
                    var w = r.Next();
                    if (w.Kind != TokenKind.Number) throw r.Error("choice takes an optional weight number");
                    weight = w.Number;
                }
                r.ExpectOp(":");
                r.ExpectEnd();
                return new AtlChoice(new[] { (weight, ParseAtlBlock(indent, line.Number)) }, pos);
            }
            case "on":
            {
                r.Next();
                var names = new List<string>();
                // Event names are a comma-separated list of identifiers, and all of them share the
                // one block.
                while (true)
                {
                    names.Add(r.ExpectIdent("an event name (show, hide, replace)"));
                    if (!r.TryOp(",")) break;
                }
                r.ExpectOp(":");
                r.ExpectEnd();
                return new AtlOn(names, ParseAtlBlock(indent, line.Number), pos);
            }
            case "event" or "contains" or "function" or "time":
                throw r.Error($"'{first.Text}' in transforms isn't supported yet");

            default:
                // Because && binds tighter than ||, this reads as (a known warper other than
                // pause) or "warp". Example: "linear 0.5 alpha 1.0 xpos 0.2" gives warper linear,
                // duration 0.5, and alpha and xpos as properties.
                if (Atl.Warpers.Contains(first.Text) && first.Text != "pause" || first.Text == "warp")
                {
                    var warper = r.Next().Text;
                    var duration = r.ParseExpression();
                    var props = ParseAtlProps(r);
                    // A ':' after the interpolation adds properties from its block. Lines in that
                    // block must be plain property lines, which are appended after the inline
                    // ones.
                    if (r.TryOp(":"))
                    {
                        r.ExpectEnd();
                        foreach (var sub in ParseAtlBlock(indent, line.Number).Stmts)
                            if (sub is AtlProps p) props.AddRange(p.Props);
                            else throw new ScriptException(_file, sub.Pos.Line, "only properties can go inside an interpolation block");
                    }
                    else
                        r.ExpectEnd();
                    return new AtlInterp(warper, duration, props, pos);
                }
                // A line that starts with a known property name is a list of property-value pairs
                // with no warper, so the values apply at once.
                if (Atl.Properties.Contains(first.Text))
                {
                    var props = ParseAtlProps(r);
                    r.ExpectEnd();
                    return new AtlProps(props, pos);
                }
                // Solid(...), Composite(...) and the like are inline images;
                // any other name or call includes another transform
                if (r.Peek(1).IsOp("(") && first.Text is "Solid" or "Composite" or "LiveComposite" or "Text" or "Null")
                {
                    var image = r.ParseExpression();
                    r.ExpectEnd();
                    return new AtlImage(image, pos);
                }
                var expr = r.ParseExpression();
                r.ExpectEnd();
                // A bare name includes a transform with no arguments; a call passes on both its
                // positional and its named arguments.
                if (expr is NameExpr bareName)
                    return new AtlInclude(bareName.Name, Array.Empty<Expr>(), new Dictionary<string, Expr>(), pos);
                if (expr is CallExpr c)
                    return new AtlInclude(c.Function, c.Args, c.Named, pos);
                throw new ScriptException(_file, line.Number, "expected a transform property, a warper (linear, ease), pause, repeat, block, parallel or a transform name");
        }
    }

    private List<AtlProp> ParseAtlProps(TokenReader r)
    {
        var props = new List<AtlProp>();
        // Reads name-value pairs while the next token is a known property. Each value is a full
        // expression, so a pair ends where its expression does.
        while (r.Peek().Kind == TokenKind.Ident && Atl.Properties.Contains(r.Peek().Text))
        {
            var name = r.Next().Text;
            var value = r.ParseExpression();
            props.Add(new AtlProp(name, value));
        }
        // After the pairs, the next token must be a non-identifier or the word "knot". Example:
        // "xpos 0.2 foo 1" throws "unknown transform property 'foo'".
        if (!(r.Peek().Kind == TokenKind.Ident ? r.Peek().IsIdent("knot") : true))
            throw r.Error($"unknown transform property '{r.Peek().Text}'");
        return props;
    }

    /// <summary>
    /// layeredimage name: followed by an indented block of
    ///     always "file"            (a layer that is always shown)
    ///     group NAME [options]:    (attribute lines, one shown at a time)
    ///     attribute NAME [options] ["file"]
    ///     if COND:                 (with elif/else blocks, each holding an image)
    /// </summary>
    private Stmt ParseLayeredImage(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        r.Next();
        var name = r.ExpectIdent("an image name");
        r.ExpectOp(":");
        r.ExpectEnd();
        var layers = new List<LayerDef>();
        var groups = new Dictionary<string, LayerGroup>();
        // Groups are read recursively into the same flat layers list, in file order; the groups
        // dictionary records each group by name.
        ParseLayerLines(indent, lineNo, null, layers, groups);
        return new LayeredImageStmt(new LayeredImageDef(name, layers, groups, pos), pos);
    }

    /// <summary>
    /// With group null this reads the top level of a layeredimage. With a group name it reads that
    /// group's block, where only attribute lines are accepted, because "group" matches only when
    /// group is null.
    /// </summary>
    private void ParseLayerLines(int parentIndent, int headerLine, string? group,
        List<LayerDef> layers, Dictionary<string, LayerGroup> groups)
    {
        if (_i >= _lines.Count || _lines[_i].Indent <= parentIndent)
            throw new ScriptException(_file, headerLine, "a line ending in ':' must be followed by an indented block");
        var blockIndent = _lines[_i].Indent;
        while (_i < _lines.Count && _lines[_i].Indent > parentIndent)
        {
            var line = _lines[_i];
            if (line.Indent != blockIndent)
                throw new ScriptException(_file, line.Number, $"inconsistent indentation (expected {blockIndent} spaces)");
            _i++;
            var r = Reader(line);
            var pos = new SourcePos(_file, line.Number);
            // A line that does not start with an identifier gets head "" and goes to the default
            // case error.
            var head = r.Peek().Kind == TokenKind.Ident ? r.Peek().Text : "";

            switch (head)
            {
                case "always":
                {
                    r.Next();
                    // a quoted image on the line, or one from the ':' block
                    Expr? image = r.Peek().Kind == TokenKind.String ? r.ParseExpression() : null;
                    var positions = new List<Expr>();
                    if (r.TryIdent("at"))
                        do { positions.Add(r.ParseExpression()); } while (r.TryOp(","));
                    if (r.TryOp(":"))
                    {
                        r.ExpectEnd();
                        // The block's last line gives the image and replaces any inline string.
                        // Without either, the image stays null and the error below is thrown.
                        image = ParseLayerBlockImage(blockIndent, line.Number, image);
                    }
                    else
                        r.ExpectEnd();
                    if (image == null)
                        throw new ScriptException(_file, line.Number, "always needs an image, like: always \"mei_base\"");
                    layers.Add(new LayerDef("always", group, null, false, image, null,
                        Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), pos, positions));
                    break;
                }
                case "group" when group == null:
                {
                    r.Next();
                    var gName = r.ExpectIdent("a group name");
                    var auto = false;
                    var many = false;
                    string? variant = null, prefixDef = null;
                    var positions = new List<Expr>();
                    // Options are identifiers that may repeat in any order; variant and prefix
                    // need a string, and "at" takes a comma-separated list of positions.
                    while (r.Peek().Kind == TokenKind.Ident)
                    {
                        var opt = r.Next().Text;
                        switch (opt)
                        {
                            case "auto": auto = true; break;
                            case "multiple": many = true; break;
                            case "variant": variant = r.ExpectString("a variant name"); break;
                            case "prefix": prefixDef = r.ExpectString("a prefix"); break;
                            case "at":
                                do { positions.Add(r.ParseExpression()); } while (r.TryOp(","));
                                break;
                            default: throw r.Error($"unknown group option '{opt}' (expected auto, multiple, variant, prefix or at)");
                        }
                    }
                    // The start index is layers.Count taken before the group's own layers are
                    // added. With auto, the placeholder "auto" layer is the first entry at that
                    // index. A repeated group name replaces the dictionary entry, while the layers
                    // already added stay in the list.
                    groups[gName] = new LayerGroup(gName, auto, many, layers.Count, variant, prefixDef, positions);
                    if (auto)
                        layers.Add(new LayerDef("auto", gName, null, false, null, null,
                            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), pos));
                    if (r.TryOp(":"))
                    {
                        r.ExpectEnd();
                        ParseLayerLines(blockIndent, line.Number, gName, layers, groups);
                    }
                    else
                        r.ExpectEnd();
                    break;
                }
                case "attribute":
                {
                    r.Next();
                    var aName = r.ExpectIdent("an attribute name");
                    // The group is registered before its block is read, so its prefix is already
                    // known here. Example: group eyes prefix "eyes" with attribute open gives
                    // eyes_open.
                    if (group != null && groups.TryGetValue(group, out var g) && g.Prefix != null)
                        aName = g.Prefix + "_" + aName;
                    var isDefault = false;
                    var isNull = false;
                    Expr? image = null;
                    string? variant = null;
                    var positions = new List<Expr>();
                    var ifAll = new List<string>();
                    var ifAny = new List<string>();
                    var ifNot = new List<string>();
                    while (!r.AtEnd && !r.Peek().IsOp(":"))
                    {
                        // A string anywhere among the options becomes the image; a later string
                        // replaces an earlier one.
                        if (r.Peek().Kind == TokenKind.String)
                        {
                            image = r.ParseExpression();
                            continue;
                        }
                        var opt = r.ExpectIdent("an attribute option");
                        switch (opt)
                        {
                            case "default": isDefault = true; break;
                            case "null": isNull = true; break;
                            // if_all, if_any and if_not each take one name or a bracketed list,
                            // and repeated options add to their list.
                            case "if_all": ifAll.AddRange(NameList(r)); break;
                            case "if_any": ifAny.AddRange(NameList(r)); break;
                            case "if_not": ifNot.AddRange(NameList(r)); break;
                            case "variant": variant = r.ExpectString("a variant name"); break;
                            case "at":
                                do { positions.Add(r.ParseExpression()); } while (r.TryOp(","));
                                break;
                            default: throw r.Error($"unknown attribute option '{opt}' (expected default, null, variant, at, if_all, if_any or if_not)");
                        }
                    }
                    if (r.TryOp(":"))
                    {
                        r.ExpectEnd();
                        image = ParseLayerBlockImage(blockIndent, line.Number, image);
                    }
                    else
                        r.ExpectEnd();
                    // The null option always wins: the image becomes a literal null, even when a
                    // string or a block also gave one.
                    if (isNull) image = new LiteralExpr(null, line.Number);
                    layers.Add(new LayerDef("attribute", group, aName, isDefault, image, null,
                        ifAll, ifAny, ifNot, pos, positions, variant));
                    break;
                }
                case "if":
                {
                    var branches = new List<(Expr? condition, Expr? image)>();
                    r.Next();
                    var cond = r.ParseExpression();
                    r.ExpectOp(":");
                    r.ExpectEnd();
                    branches.Add((cond, ParseLayerBlockImage(blockIndent, line.Number, null)));
                    // elif and else must sit at this block's indentation. Each branch's image
                    // comes from its own indented block, and else ends the chain.
                    while (_i < _lines.Count && _lines[_i].Indent == blockIndent)
                    {
                        // TryIdent consumes from this header reader only; _i advances only when
                        // the line really is an elif or an else, so any other line is left for the
                        // next loop pass.
                        var hr = Reader(_lines[_i]);
                        if (hr.TryIdent("elif"))
                        {
                            var branchLine = _lines[_i].Number;
                            _i++;
                            var elifCond = hr.ParseExpression();
                            hr.ExpectOp(":");
                            hr.ExpectEnd();
                            branches.Add((elifCond, ParseLayerBlockImage(blockIndent, branchLine, null)));
                        }
                        else if (hr.TryIdent("else"))
                        {
                            var branchLine = _lines[_i].Number;
                            _i++;
                            hr.ExpectOp(":");
                            hr.ExpectEnd();
                            branches.Add((null, ParseLayerBlockImage(blockIndent, branchLine, null)));
                            break;
                        }
                        else break;
                    }
                    layers.Add(new LayerDef("if", group, null, false, null, branches,
                        Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), pos));
                    break;
                }
                default:
                    throw r.Error(group == null ? "a layeredimage holds always, group, attribute and if lines" : "a group holds attribute lines");
            }
        }
    }

    /// <summary>
    /// An indented block of image expressions in a layeredimage; the last
    /// line gives the image.
    /// </summary>
    private Expr? ParseLayerBlockImage(int parentIndent, int headerLine, Expr? current)
    {
        // The block must be non-empty. Each line must be one whole expression, and each line
        // overwrites current, so the last line decides. The incoming value survives only if every
        // line were skipped, which the non-empty check rules out.
        if (_i >= _lines.Count || _lines[_i].Indent <= parentIndent)
            throw new ScriptException(_file, headerLine, "a line ending in ':' must be followed by an indented block");
        var blockIndent = _lines[_i].Indent;
        while (_i < _lines.Count && _lines[_i].Indent > parentIndent)
        {
            var l = _lines[_i++];
            if (l.Indent != blockIndent)
                throw new ScriptException(_file, l.Number, $"inconsistent indentation (expected {blockIndent} spaces)");
            var lr = Reader(l);
            current = lr.ParseExpression();
            lr.ExpectEnd();
        }
        return current;
    }

    private static List<string> NameList(TokenReader r)
    {
        var list = new List<string>();
        // Accepts one name or a bracketed, comma-separated list, where each entry is an identifier
        // or a string. Example: [happy, "sad"] gives happy and sad, while "[]" gives an empty
        // list.
        if (r.TryOp("["))
        {
            if (!r.TryOp("]"))
            {
                do
                {
                    list.Add(r.Peek().Kind == TokenKind.String ? r.Next().Text : r.ExpectIdent("an attribute"));
                } while (r.TryOp(","));
                r.ExpectOp("]");
            }
        }
        else
            list.Add(r.Peek().Kind == TokenKind.String ? r.Next().Text : r.ExpectIdent("an attribute"));
        return list;
    }

    /// <summary>
    /// translate &lt;lang&gt; &lt;line id | strings&gt;:
    /// the first form replaces one line's text; "strings" takes
    /// old/new pairs:
    /// translate french strings:
    ///     old "text"
    ///     new "texte"
    /// </summary>
    private Stmt ParseTranslate(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        r.Next(); // translate
        var lang = r.ExpectIdent("a language name, like french");
        var target = r.ExpectIdent("a line id or strings");
        r.ExpectOp(":");
        r.ExpectEnd();
        // The strings form reads its own block and allows it to be empty or missing, in which case
        // it returns no pairs instead of throwing.
        if (target == "strings")
        {
            var pairs = new List<(string From, string To)>();
            string? from = null;
            if (_i >= _lines.Count || _lines[_i].Indent <= indent) return new TranslateStringsStmt(lang, pairs, pos);
            while (_i < _lines.Count && _lines[_i].Indent > indent)
            {
                var l = _lines[_i++];
                var lr = Reader(l);
                // Each new line pairs with the most recent unpaired old line and then clears it. A
                // second old line before a new line replaces the first one, and an old line left
                // unpaired at the end is not added.
                if (lr.TryIdent("old"))
                {
                    from = lr.ExpectString("the original text");
                    lr.ExpectEnd();
                }
                else if (lr.TryIdent("new"))
                {
                    var to = lr.ExpectString("the translated text");
                    lr.ExpectEnd();
                    if (from == null) throw new ScriptException(_file, l.Number, "new needs an old line above it");
                    pairs.Add((from, to));
                    from = null;
                }
                else throw new ScriptException(_file, l.Number, "a translate strings block holds old \"...\" / new \"...\" pairs");
            }
            return new TranslateStringsStmt(lang, pairs, pos);
        }
        // The line-id form parses its body as normal statements and keeps only dialogue. pass
        // lines are accepted and dropped; any other statement throws at its own position.
        var body = ParseBlock(indent, lineNo);
        var lines = new List<SayStmt>();
        foreach (var s in body)
            if (s is SayStmt say) lines.Add(say);
            else if (s is not PassStmt) throw new ScriptException(s.Pos.File, s.Pos.Line, "a translate block holds dialogue lines (or pass)");
        return new TranslateStmt(lang, target, lines, pos);
    }

    /// <summary>
    /// screen name(params): followed by an indented block of screen
    /// statements and properties.
    /// </summary>
    private ScreenDef ParseScreen(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        r.Next(); // screen
        var name = r.ExpectIdent("a screen name");
        // paramList stays null when there are no parentheses and is an empty list for "()", so the
        // two cases remain distinct.
        List<ScreenParam>? paramList = null;
        if (r.TryOp("("))
        {
            paramList = new List<ScreenParam>();
            if (!r.TryOp(")"))
            {
                do
                {
                    // Breaking on ')' allows a trailing comma, as in "(a, b,)".
                    if (r.Peek().IsOp(")")) break;
                    var p = r.ExpectIdent("a parameter name");
                    Expr? defValue = null;
                    if (r.TryOp("=")) defValue = r.ParseExpression();
                    paramList.Add(new ScreenParam(p, defValue));
                } while (r.TryOp(","));
                r.ExpectOp(")");
            }
        }
        r.ExpectOp(":");
        r.ExpectEnd();
        // Property lines inside the screen's block add to props, which become the screen's own
        // properties.
        var props = new List<(string, Expr)>();
        var body = ParseScreenBlock(indent, lineNo, props);
        return new ScreenDef(name, paramList, props, body, pos);
    }

    /// <summary>
    /// style name is parent:
    /// a property line, each with name value pairs ("style textbutton size 20")
    /// or one property per indented line.
    /// </summary>
    private StyleDef ParseStyle(TokenReader r, SourcePos pos, int indent, int lineNo)
    {
        r.Next(); // style
        var name = r.ExpectIdent("a style name");
        string? parent = null;
        // The "is" parent is optional and must come directly after the style name.
        if (r.TryIdent("is")) parent = r.ExpectIdent("the style it is based on");
        var props = new List<(string, Expr)>();
        // Pairs on the header line come first. A ':' then allows more pairs on each indented line,
        // and every line may hold several pairs. Property names are checked with
        // ScreenLang.IsProperty.
        ParseInlineProps(r, props, null);
        if (r.TryOp(":"))
        {
            r.ExpectEnd();
            if (_i >= _lines.Count || _lines[_i].Indent <= indent)
                throw new ScriptException(_file, lineNo, "a line ending in ':' must be followed by an indented block");
            var childIndent = _lines[_i].Indent;
            while (_i < _lines.Count && _lines[_i].Indent > indent)
            {
                var l = _lines[_i++];
                if (l.Indent != childIndent)
                    throw new ScriptException(_file, l.Number, $"inconsistent indentation (expected {childIndent} spaces)");
                var lr = Reader(l);
                ParseInlineProps(lr, props, null);
                lr.ExpectEnd();
            }
        }
        else
            r.ExpectEnd();
        return new StyleDef(name, parent, props, pos);
    }

    /// <summary>show|hide|call screen name(args) [with trans]</summary>
    private Stmt ParseScreenCmd(TokenReader r, SourcePos pos)
    {
        var kind = r.Next().Text; // show / hide / call
        r.Next(); // screen
        var name = r.ExpectIdent("a screen name");
        var args = new List<Expr>();
        var named = new Dictionary<string, Expr>();
        // Arguments are optional; without parentheses both lists stay empty.
        if (r.Peek().IsOp("("))
        {
            // Reuse the expression parser for (a, b=c)
            r.Pos--;
            if (r.ParseExpression() is not CallExpr call)
                throw r.Error("expected screen arguments like name(1, page=2)");
            args.AddRange(call.Args);
            foreach (var (k, v) in call.Named) named[k] = v;
        }
        r.TryIdent("nopredict"); // predicting has no meaning here
        // The order is fixed: arguments, then an optional nopredict, then an optional "with"
        // transition.
        var trans = ParseWith(r);
        r.ExpectEnd();
        return new ScreenCmdStmt(kind, name, args, named, trans, pos);
    }

    /// <summary>
    /// Name-value property pairs up to the end of the line or a ':'
    /// ("xfill True spacing 10"); "at" clauses go to the at list when one
    /// is given.
    /// </summary>
    private void ParseInlineProps(TokenReader r, List<(string, Expr)> props, List<Expr>? at)
    {
        // Stops at ':' without consuming it, so the caller can open a block.
        while (!r.AtEnd && !r.Peek().IsOp(":"))
        {
            var prop = r.Peek();
            if (prop.Kind != TokenKind.Ident) throw r.Error($"expected a property name but found {prop}");
            r.Next();
            // When the caller gives an at list, "at" takes comma-separated positions. Otherwise
            // "at" is checked as an ordinary property name.
            if (prop.Text == "at" && at != null)
            {
                do { at.Add(r.ParseExpression()); } while (r.TryOp(","));
            }
            else
            {
                if (prop.Text == "has") throw r.Error("'has' must be on its own line");
                // Names that are displayable kinds get a hint to move them to their own line,
                // since each displayable needs a line of its own.
                if (!ScreenLang.IsProperty(prop.Text))
                    throw r.Error($"'{prop.Text}' isn't a screen property" + (ScreenLang.Kinds.Contains(prop.Text) ? $" (put {prop.Text} on its own line)" : ""));
                props.Add((prop.Text, r.ParseExpression()));
            }
        }
    }

    /// <summary>
    /// An indented block of screen statements; property lines go to the
    /// owner, and "has BOX" wraps the lines after it in that box.
    /// </summary>
    private List<SNode> ParseScreenBlock(int parentIndent, int headerLine, List<(string, Expr)> ownerProps, List<Expr>? ownerAt = null)
    {
        if (_i >= _lines.Count || _lines[_i].Indent <= parentIndent)
            throw new ScriptException(_file, headerLine, "a line ending in ':' must be followed by an indented block");
        // target starts as this block's own list. After a "has" line, every later line, nested
        // elements included, goes into that box's children, while property lines still go to the
        // owner.
        var blockIndent = _lines[_i].Indent;
        var nodes = new List<SNode>();
        var target = nodes;
        while (_i < _lines.Count && _lines[_i].Indent > parentIndent)
        {
            var line = _lines[_i];
            if (line.Indent != blockIndent)
                throw new ScriptException(_file, line.Number, $"inconsistent indentation (expected {blockIndent} spaces)");
            var r = Reader(line);
            var pos = new SourcePos(_file, line.Number);
            var first = r.Peek();

            // Example: under "frame:", the lines "has vbox", "text "a"" and "xsize 200" give a
            // frame with child vbox containing text, and xsize goes to the frame.
            if (first.IsIdent("has"))
            {
                // "has vbox:" wraps everything after it in a box
                _i++;
                r.Next();
                var boxKind = r.ExpectIdent("a box, like vbox");
                var boxProps = new List<(string, Expr)>();
                var boxAt = new List<Expr>();
                ParseInlineProps(r, boxProps, boxAt);
                r.ExpectEnd();
                var inner = new List<SNode>();
                target.Add(new SElement(boxKind, Array.Empty<Expr>(), boxProps, boxAt, inner, pos));
                // A second "has" later in the block nests inside the first box, because target
                // already points at that box's children.
                target = inner;
                continue;
            }
            // "default x = 1" is a statement, not the default property
            if (first.IsIdent("default") && r.Peek(2).IsOp("=")) { }
            else if (first.Kind == TokenKind.Ident && !ScreenLang.Kinds.Contains(first.Text) && ScreenLang.IsProperty(first.Text)
                || first.IsIdent("at") && ownerAt != null)
            {
                // A property on its own line ("xsize 200")
                _i++;
                ParseInlineProps(r, ownerProps, ownerAt);
                r.ExpectEnd();
                continue;
            }
            // ParseScreenNode consumes the line itself, plus any block under it.
            target.Add(ParseScreenNode(blockIndent));
        }
        return nodes;
    }

    private SNode ParseScreenNode(int indent)
    {
        // Always consumes the line at the cursor; anything nested is read by the block parsers it
        // calls.
        var line = _lines[_i++];
        var r = Reader(line);
        var pos = new SourcePos(_file, line.Number);
        var first = r.Peek();

        // $ assignment line
        if (first.IsOp("$"))
        {
            r.Next();
            var name = r.ReadDotted("a variable name");
            var op = r.Next();
            // Unlike a story "$" line, a screen line allows only assignment, with one of the five
            // assignment operators.
            if (op.Kind != TokenKind.Op || op.Text is not ("=" or "+=" or "-=" or "*=" or "/="))
                throw r.Error("screens only allow $ assignments, like $ total = 3");
            var value = r.ParseExpression();
            r.ExpectEnd();
            return new SAssign(name, op.Text, value, pos);
        }

        if (first.Kind != TokenKind.Ident)
            throw r.Error($"a screen line can't start with {first}");

        switch (first.Text)
        {
            case "python":
                throw r.Error("this engine has no Python: put code in C# files in the game's code/ folder and call it from the screen");

            case "default":
            {
                r.Next();
                var name = r.ExpectIdent("a variable name");
                r.ExpectOp("=");
                var value = r.ParseExpression();
                r.ExpectEnd();
                return new SDefault(name, value, pos);
            }

            case "if" or "showif":
            {
                // if and showif share the same branch structure, and the flag records which one
                // was written. elif and else must sit at the same indentation as this line.
                var showif = r.Peek().Text == "showif";
                r.Next();
                var branches = new List<(Expr? condition, IReadOnlyList<SNode> body)>();
                var condition = r.ParseExpression();
                r.ExpectOp(":");
                r.ExpectEnd();
                branches.Add((condition, InnerBlock(indent, line)));
                while (_i < _lines.Count && _lines[_i].Indent == indent)
                {
                    var header = _lines[_i];
                    var hr = Reader(header);
                    if (hr.TryIdent("elif"))
                    {
                        _i++;
                        var cond = hr.ParseExpression();
                        hr.ExpectOp(":");
                        hr.ExpectEnd();
                        branches.Add((cond, InnerBlock(indent, header)));
                    }
                    else if (hr.TryIdent("else"))
                    {
                        _i++;
                        hr.ExpectOp(":");
                        hr.ExpectEnd();
                        branches.Add((null, InnerBlock(indent, header)));
                        break;
                    }
                    else break;
                }
                return new SIf(branches, pos, showif);
            }

            case "for":
            {
                r.Next();
                // Loop variables form a comma list before "in"; "for k, v in pairs:" gives two
                // names.
                var names = new List<string> { r.ExpectIdent("a loop variable") };
                while (r.TryOp(",")) names.Add(r.ExpectIdent("a loop variable"));
                if (!r.TryIdent("in")) throw r.Error("expected 'in', like: for item in items:");
                var source = r.ParseExpression();
                r.ExpectOp(":");
                r.ExpectEnd();
                return new SFor(names, source, InnerBlock(indent, line), pos);
            }

            case "use":
            {
                r.Next();
                var includeName = r.ExpectIdent("a screen name");
                var includeArgs = new List<Expr>();
                var includeNamed = new Dictionary<string, Expr>();
                // Arguments are optional. As in ParseScreenCmd, stepping back onto the name lets
                // the expression parser read "name(...)" as a call.
                if (r.Peek().IsOp("("))
                {
                    r.Pos--;
                    var c = (CallExpr)r.ParseExpression();
                    includeArgs.AddRange(c.Args);
                    foreach (var (k, v) in c.Named) includeNamed[k] = v;
                }
                r.ExpectEnd();
                return new SUse(includeName, includeArgs, includeNamed, pos);
            }

            default:
                if (!ScreenLang.Kinds.Contains(first.Text))
                    throw r.Error($"unknown screen statement '{first.Text}' (displayables: {string.Join(", ", ScreenLang.Kinds.OrderBy(k => k))})");
                r.Next();
                // "image expr" is stored as an add element, so both spellings share the same
                // handling.
                var kind = first.Text == "image" ? "add" : first.Text; // "image expr" shows a computed image
                var positional = new List<Expr>();
                // How many positional operands each displayable takes:
                // "image x" is an add; text/vbar/null/... take one; grid takes two.
                int wantedPositionals = kind switch { "grid" => 2, "text" or "null" or "add" or "key" or "hotspot" or "imagebutton" or "vbar" or "bar" or "textbutton" or "label" or "timer" => 1, _ => 0 };
                while (positional.Count < wantedPositionals && !r.AtEnd && !r.Peek().IsOp(":"))
                {
                    var nx = r.Peek();
                    var prop = nx.Text;
                    // a property name ends the operands unless it is called or dotted
                    if (nx.Kind == TokenKind.Ident && (ScreenLang.IsProperty(prop) || prop == "at") && !r.Peek(1).IsOp("(") && !r.Peek(1).IsOp("."))
                        break;
                    positional.Add(r.ParseExpression());
                    // Commas between operands are optional and skipped.
                    r.TryOp(",");
                }
                var props = new List<(string, Expr)>();
                var at = new List<Expr>();
                ParseInlineProps(r, props, at);
                var children = new List<SNode>();
                if (r.TryOp(":"))
                {
                    r.ExpectEnd();
                    // The element's own props and at lists go to its block, so property lines
                    // inside the block attach to this element.
                    children = ParseScreenBlock(indent, line.Number, props, at);
                }
                else
                    r.ExpectEnd();
                return new SElement(kind, positional, props, at, children, pos);
        }
    }

    private List<SNode> InnerBlock(int indent, RawLine header)
    {
        var props = new List<(string, Expr)>();
        // if and for bodies have no owner element, so any property line inside them lands in a
        // throwaway list, and the error is reported on the header line.
        var body = ParseScreenBlock(indent, header.Number, props, null);
        if (props.Count > 0)
            throw new ScriptException(_file, header.Number, "put properties on the displayable, not inside if/for blocks");
        return body;
    }

    /// <summary>
    /// Indent is a count of spaces; Text starts at the first non-space character and has trailing
    /// whitespace removed; Number is the 1-based source line.
    /// </summary>
    private sealed record RawLine(int Indent, string Text, int Number);
}
