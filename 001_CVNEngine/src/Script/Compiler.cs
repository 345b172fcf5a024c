/*
 * Compiles a set of script files into one GameProgram. Each file is parsed into top-level
 * statements, and definitions go into the program's tables. Each label's body is flattened by Emit
 * into the shared Code list, with if and menu blocks turned into jump instructions whose targets
 * are filled in afterwards. Errors are gathered into the result instead of stopping the run, so
 * one compile can report many. After all files are done, the built-in black and white images are
 * added, a final EndInstr is appended and a fingerprint of the code layout is stored.
 */
using System.Security.Cryptography;
using System.Text;

namespace CVNEngine.Script;

/// <summary>Collects <c>define</c> statements, then turns the rest of the tree into instructions.</summary>
public static class Compiler
{
    /// <summary>
    /// Files are compiled in path order, so labels come out at the same addresses on every machine.
    /// </summary>
    public static CompileResult Compile(IEnumerable<(string Path, string Source)> files,
        ISet<string>? pluginCommands = null)
    {
        // The caller gets Program even when Errors is not empty, so it has to check Errors itself.
        var result = new CompileResult { Program = new GameProgram() };
        var p = result.Program;
        // Keyed by "label:hash" and shared across every file. Label names are unique, so in
        // practice the counts are kept per label.
        var lineIdCounts = new Dictionary<string, int>();

        // Ordinal order ignores culture and the order files arrive in; for example "B.rpy" sorts
        // before "a.rpy" because uppercase letters have lower code points.
        foreach (var (path, source) in files.OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            List<Stmt> tops;
            // A parse failure drops the whole file, so none of its definitions or labels reach the
            // program.
            try { tops = new Parser(path, source, pluginCommands).ParseFile(); }
            catch (ScriptException ex) { result.Errors.Add(ex); continue; }

            // Holds the last label of this file that compiled without error, so the file's
            // trailing return can be attached to it.
            string? open = null;
            foreach (var top in tops)
            {
                // The try covers one top-level statement. A duplicate or bad statement is recorded
                // and the loop moves on to the next one.
                try
                {
                    switch (top)
                    {
                        case DefineCharacterStmt c:
                            // TryAdd keeps the first definition; the second one is reported as an
                            // error.
                            if (!p.Characters.TryAdd(c.Id, new CharacterDef(c.Id, c.Name, c.Color, c.ImageTag, c.Pos, c.Nvl, c.Props)))
                                throw new ScriptException(c.Pos.File, c.Pos.Line, $"character '{c.Id}' is defined twice");
                            break;

                        // Defines and defaults are kept in source order, and duplicates are not
                        // checked here.
                        case DefineStmt d: p.Defines.Add(d); break;
                        case DefaultStmt d: p.Defaults.Add(d); break;

                        case ImageStmt i:
                            if (!p.Images.TryAdd(i.Name, i))
                                throw new ScriptException(i.Pos.File, i.Pos.Line, $"image '{i.Name}' is defined twice");
                            // An image with an ATL block also gets a transform with no parameters
                            // under "@image:" plus its name. The indexer assignment overwrites
                            // rather than fails.
                            if (i.Atl != null)
                                p.Transforms["@image:" + i.Name] = new TransformDef("@image:" + i.Name, Array.Empty<TransformParam>(), i.Atl, i.Pos);
                            break;

                        case TranslateStmt t:
                            if (!p.Translations.TryGetValue(t.Language, out var byLineId))
                                p.Translations[t.Language] = byLineId = new Dictionary<string, IReadOnlyList<SayStmt>>();
                            // Keyed as Translation.Lines looks it up: "start_BF0B52EF" finds the line start:bf0b52ef.
                            if (!byLineId.TryAdd(Translation.Id(t.Id), t.Lines))
                                throw new ScriptException(t.Pos.File, t.Pos.Line, $"translate {t.Language} {t.Id} is there twice");
                            break;

                        case TranslateStringsStmt s:
                            // Unlike translate blocks, string pairs merge silently, and a later
                            // pair for the same original replaces the earlier translation.
                            if (!p.Strings.TryGetValue(s.Language, out var map))
                                p.Strings[s.Language] = map = new Dictionary<string, string>();
                            foreach (var (original, translated) in s.Pairs) map[original] = translated;
                            break;

                        case LayeredImageStmt l:
                            if (!p.Layered.TryAdd(l.Def.Name, l.Def))
                                throw new ScriptException(l.Pos.File, l.Pos.Line, $"layeredimage '{l.Def.Name}' is defined twice");
                            break;

                        case TransformStmt t:
                            if (!p.Transforms.TryAdd(t.Def.Name, t.Def))
                                throw new ScriptException(t.Pos.File, t.Pos.Line, $"transform '{t.Def.Name}' is defined twice");
                            break;

                        case ScreenStmt sc:
                            if (!p.Screens.TryAdd(sc.Def.Name, sc.Def))
                                throw new ScriptException(sc.Pos.File, sc.Pos.Line, $"screen '{sc.Def.Name}' is defined twice");
                            break;

                        // The later statement's props come after the earlier ones in Props, and
                        // Parent changes only if the later statement names one.
                        case StyleStmt st:
                            // `style a:` then `style a is b:` fills in what the first one didn't say
                            if (p.Styles.TryGetValue(st.Def.Name, out var earlier))
                                p.Styles[st.Def.Name] = earlier with
                                {
                                    Parent = st.Def.Parent ?? earlier.Parent,
                                    Props = [.. earlier.Props, .. st.Def.Props],
                                };
                            else
                                p.Styles[st.Def.Name] = st.Def;
                            break;

                        case LabelStmt l:
                            if (p.Labels.ContainsKey(l.Name))
                                throw new ScriptException(l.Pos.File, l.Pos.Line, $"label '{l.Name}' is defined twice");
                            // A label's address is the index of its first instruction. For
                            // example, a label starting at 40 whose body emits 3 instructions gets
                            // offsets 0, 1, 2 and a LabelEnds of 43.
                            p.Labels[l.Name] = p.Code.Count;
                            int bodyStart = p.Code.Count;
                            EmitBlock(p, l.Body, l.Name, lineIdCounts);
                            open = l.Name;
                            // This restamps every instruction from the body, including those
                            // emitted for nested if and menu blocks, because they all land
                            // contiguously from bodyStart.
                            for (int i = bodyStart; i < p.Code.Count; i++)
                            {
                                p.Code[i].Label = l.Name;
                                p.Code[i].Offset = i - bodyStart;
                            }
                            // An exclusive end index, which is moved one further if this turns out
                            // to be the file's last label.
                            p.LabelEnds[l.Name] = p.Code.Count;
                            break;

                        default:
                            // Reached by statements such as dialogue or show written outside any
                            // label.
                            throw new ScriptException(top.Pos.File, top.Pos.Line,
                                "only define, default, image, layeredimage, transform, screen, style and label can be at the top level; put this inside a label");
                    }
                }
                catch (ScriptException ex) { result.Errors.Add(ex); }
            }

            // the last label of a file returns rather than running on into the next file
            if (open != null)
            {
                int start = p.Labels[open];
                // The offset continues the label's numbering. Earlier labels in the file get no
                // such return, so their last instruction is followed directly by the next label's
                // first.
                p.Code.Add(new ReturnInstr(new SourcePos(path, 0)) { Label = open, Offset = p.Code.Count - start });
                p.LabelEnds[open] = p.Code.Count;
            }
        }

        // black and white are always there, unless the script defines its own
        foreach (var (name, colour) in new[] { ("black", "#000000"), ("white", "#ffffff") })
            p.Images.TryAdd(name, new ImageStmt(name, new CallExpr("Solid", new[] { (Expr)new LiteralExpr(colour, 0) },
                new Dictionary<string, Expr>(), 0), null, new SourcePos("<builtin>", 0)));

        // Appended once after every file, so control that runs off the last file's code reaches
        // this instruction.
        p.Code.Add(new EndInstr(new SourcePos("<end>", 0)) { Label = "<end>" });
        // Computed only after all code and labels are in place, because it reads their final
        // layout.
        p.Hash = Fingerprint(p);
        return result;
    }

    /// <summary>A fingerprint of the compiled script, so a save can refuse to load against a changed game.</summary>
    private static string Fingerprint(GameProgram p)
    {
        // Only instruction types, labels, offsets and label addresses go in, not arguments.
        // Editing a line's text keeps the fingerprint, while adding, removing or moving
        // instructions changes it.
        var sb = new StringBuilder();
        foreach (var i in p.Code)
            sb.Append(i.GetType().Name).Append(i.Label).Append(i.Offset).Append('|');
        // Ordinal, so every machine's culture gives the same fingerprint.
        foreach (var kv in p.Labels.OrderBy(k => k.Key, StringComparer.Ordinal))
            sb.Append(kv.Key).Append(kv.Value);
        // The first 8 bytes of the SHA-256 digest, giving 16 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))[..8]);
    }

    /// <summary>
    /// An id for a line of dialogue, for <c>translate</c>. Taken from the text itself rather than
    /// set by hand — moving a line within its label doesn't change it — and repeated lines get ".1", ".2", so two
    /// lines that read the same can still be translated on their own.
    /// </summary>
    private static string LineId(string label, string text, Dictionary<string, int> counts)
    {
        // The first 8 hex characters of the digest, which is 4 bytes.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..8];
        string id = $"{label}:{hash}";
        // TryGetValue leaves seen at 0 when the id is new. The first occurrence gets "label:hash",
        // the second "label:hash.1", the third "label:hash.2".
        counts.TryGetValue(id, out int seen);
        counts[id] = seen + 1;
        return seen == 0 ? id : $"{id}.{seen}";
    }

    /// <summary>The transform an inline <c>show ... at {...}</c> block becomes. Position keeps it unspeakable.</summary>
    public static string InlineKey(SourcePos pos) => $"@{pos.File}:{pos.Line}";

    private static SayInstr Say(SayStmt s, string label, Dictionary<string, int> counts)
        => new(s.Speaker, s.SpeakerIsName, s.Attributes, s.Text, LineId(label, s.Speaker + "|" + s.Text, counts), s.Pos);

    private static void EmitBlock(GameProgram p, IReadOnlyList<Stmt> body, string label, Dictionary<string, int> counts)
    {
        // Statements are emitted in order into the shared code list, so nested blocks occupy
        // contiguous addresses.
        foreach (var s in body) Emit(p, s, label, counts);
    }

    private static void Emit(GameProgram p, Stmt s, string label, Dictionary<string, int> counts)
    {
        var code = p.Code;
        switch (s)
        {
            case SayStmt say:
                code.Add(Say(say, label, counts));
                break;

            case SceneStmt scene:
                // an atl block on a `scene` gives its background the same moves a `show ... at {...}` has
                if (scene.Show?.Atl != null)
                    p.Transforms[InlineKey(scene.Pos)] = new TransformDef(InlineKey(scene.Pos), Array.Empty<TransformParam>(), scene.Show.Atl, scene.Pos);
                code.Add(new SceneInstr(scene, scene.Pos));
                break;

            case ShowStmt show:
                // The inline transform is stored under the statement's position key, which the
                // runtime can rebuild from the same SourcePos.
                if (show.Atl != null)
                    p.Transforms[InlineKey(show.Pos)] = new TransformDef(InlineKey(show.Pos), Array.Empty<TransformParam>(), show.Atl, show.Pos);
                code.Add(new ShowInstr(show, show.Pos));
                break;

            case HideStmt hide:
                code.Add(new HideInstr(hide, hide.Pos));
                break;

            case WithStmt w:
                code.Add(new WithInstr(w.Transition, w.Pos));
                break;

            case PlayStmt play:
                code.Add(new PlayInstr(play));
                break;

            case ExprStmt exprStmt:
                code.Add(new ExprInstr(exprStmt.Expr, exprStmt.Pos));
                break;

            case VoiceStmt voice:
                code.Add(new VoiceInstr(voice));
                break;

            case StopStmt stop:
                code.Add(new StopInstr(stop.Channel, stop.FadeOut, stop.Pos));
                break;

            case WindowStmt w:
                code.Add(new WindowInstr(w.Kind, w.Op, w.Transition, w.Pos));
                break;

            case PauseStmt pause:
                code.Add(new PauseInstr(pause.Seconds, pause.Pos));
                break;

            case JumpStmt jump:
                code.Add(new JumpInstr(jump.Target, jump.Pos));
                break;

            case CallStmt call:
                code.Add(new CallInstr(call.Target, call.Pos));
                break;

            case ReturnStmt ret:
                code.Add(new ReturnInstr(ret.Pos));
                break;

            // Only a plain "=" whose value is a direct call to renpy.input becomes an input
            // prompt; any other operator falls through to an ordinary AssignInstr.
            case AssignStmt a when a.Op == "=" && a.Value is CallExpr { Function: "renpy.input" }:
                code.Add(new InputInstr(a.Variable, ((CallExpr)a.Value).Args, ((CallExpr)a.Value).Named, a.Pos));
                break;

            case AssignStmt a:
                code.Add(new AssignInstr(a.Variable, a.Op, a.Value, a.Pos));
                break;

            case GiveStmt g:
                code.Add(new GiveInstr(g.Item, g.Count, false, g.Pos));
                break;
            case TakeStmt t:
                // Take reuses GiveInstr with the flag set to true.
                code.Add(new GiveInstr(t.Item, t.Count, true, t.Pos));
                break;
            case BuyStmt b:
                code.Add(new BuyInstr(b.Item, b.Price, b.Pos));
                break;
            case ShopStmt shop:
                code.Add(new ShopInstr(shop.Shop, shop.Pos));
                break;
            case MapStmt m:
                code.Add(new MapInstr(m.Map, m.Goal, m.Pos));
                break;
            case HotspotStmt h:
                code.Add(new HotspotInstr(h.Id, h.HoverText, h.Pos));
                break;
            case InventoryStmt inv:
                code.Add(new InventoryInstr(inv.Pos));
                break;

            case PluginStmt plugin:
                code.Add(new PluginInstr(plugin.Command, plugin.Args, plugin.Pos));
                break;

            // Emits nothing, so no address is taken.
            case PassStmt: break;

            case ScreenCmdStmt sc:
                code.Add(new ScreenCmdInstr(sc));
                break;

            case IfStmt iff:
            {
                // For example, "if a: X elif b: Y else: Z" lays out as JumpIfFalse(a), X, Goto,
                // JumpIfFalse(b), Y, Goto, Z, Goto. Each skip lands on the next branch's test, and
                // every Goto lands past the final Goto.
                var done = new List<GotoInstr>();
                foreach (var branch in iff.Branches)
                {
                    JumpIfFalseInstr? skip = null;
                    if (branch.Condition != null)
                    {
                        skip = new JumpIfFalseInstr(branch.Condition, iff.Pos);
                        code.Add(skip);
                    }
                    EmitBlock(p, branch.Body, label, counts);
                    var end = new GotoInstr(iff.Pos);
                    code.Add(end);
                    done.Add(end);
                    if (skip != null)
                        skip.Target = code.Count;
                }
                // These targets are patched last because the end address is only known once every
                // branch is emitted.
                foreach (var g in done) g.Target = code.Count;
                break;
            }

            case MenuStmt menu:
            {
                // The options are built before the bodies, and option i matches choice i so its
                // target can be filled in below.
                var options = menu.Choices.Select(c => new MenuOption(c.Text, c.Condition)).ToList();

                // the caption is compiled like any line of dialogue, so it gets a line id too
                code.Add(new MenuInstr(menu.Prompt == null ? null : Say(menu.Prompt, label, counts), options, menu.Pos));

                var ends = new List<GotoInstr>();
                for (int i = 0; i < menu.Choices.Count; i++)
                {
                    // Example: a MenuInstr at 10 with two choices of 2 instructions each gives
                    // targets 11 and 14, with Gotos at 13 and 16 that both point to 17.
                    options[i].Target = code.Count;
                    EmitBlock(p, menu.Choices[i].Body, label, counts);
                    var end = new GotoInstr(menu.Pos);
                    code.Add(end);
                    ends.Add(end);
                }
                foreach (var e in ends) e.Target = code.Count;
                break;
            }

            case LabelStmt l:
                // This reaches the top-level catch, so the rest of the enclosing label's body is
                // not emitted.
                throw new ScriptException(l.Pos.File, l.Pos.Line, "labels can't be nested inside other blocks");

            // definitions only take effect at the top level; in the middle of a label the compiler
            // says so rather than silently ignoring them
            case ScreenStmt:
            case StyleStmt:
                throw new ScriptException(s.Pos.File, s.Pos.Line, "screen and style must be at the top level, not inside a label");
            case DefineStmt:
            case DefaultStmt:
            case DefineCharacterStmt:
            case ImageStmt:
            case TransformStmt:
                // The same message is also used for image, character and transform statements.
                throw new ScriptException(s.Pos.File, s.Pos.Line, "define and default must be at the top level, not inside a label");

            default:
                // Any statement type not handled above.
                throw new ScriptException(s.Pos.File, s.Pos.Line, $"can't compile {s.GetType().Name}");
        }
    }
}
