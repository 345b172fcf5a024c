/*
 * Checks a fully built game program and its data files for references that point nowhere,
 * collecting every problem as a ScriptException in one list instead of stopping at the first. The
 * constructor gathers the names a script may use: variables from a fixed seed, the plugin registry
 * and every default statement, and constants from every define statement. Because this happens
 * before any checking, a name declared anywhere in the game counts everywhere. Validate first
 * registers channels found in register_channel calls, then walks defines, defaults, characters,
 * layered images, every instruction, screen, style, shop and map, and returns the list. Per-kind
 * helpers for labels, items, transitions, transforms, images, sprite attributes, audio, text and
 * expressions each record errors through Error, adding a Suggest hint when a close name exists.
 */
using System.Text.RegularExpressions;
using CVNEngine.Data;
using CVNEngine.Runtime;
using CVNEngine.Script;
using CVNEngine.Plugins;

namespace CVNEngine.Project;

/// <summary>
/// A second pass over a built game that catches the mistakes the parser can't:
/// a jump to a label that doesn't exist, a sprite attribute nobody defined, a
/// channel that was never registered. Every error names the file and line and
/// suggests the nearest name that exists.
/// </summary>
public sealed class Validator
{
    /// <summary>
    /// The inputs are only read during checking, except _program.Channels, which Validate extends
    /// with channels that the script registers itself.
    /// </summary>
    private readonly GameProgram _program;
    private readonly Database _db;
    private readonly PluginRegistry _reg;
    /// <summary>
    /// May be null when the game's files can't be opened. Every file check tests for that and then
    /// skips, so image, audio and mask errors only appear when a catalog is given.
    /// </summary>
    private readonly AssetCatalog _assets;

    /// <summary>
    /// Errors accumulate here in the order they are found, and Validate returns this same list
    /// object.
    /// </summary>
    private readonly List<ScriptException> _errors = new();
    /// <summary>
    /// Names that assignments, input, flag() and [interpolation] may refer to. It is seeded with
    /// four names that need no default statement, and it compares ordinally, so 'Money' is not
    /// 'money'.
    /// </summary>
    private readonly HashSet<string> _vars = new(StringComparer.Ordinal)
    {
        "money", "_return", "_history_list", "quick_menu"
    };
    /// <summary>
    /// Names from define statements: readable in every expression, including other defines, but
    /// rejected as the target of an assignment or input.
    /// </summary>
    private readonly HashSet<string> _constants = new(StringComparer.Ordinal);

    /// <summary>
    /// Declarations are collected up front, so a jump or assignment that appears before its default
    /// in the script is still accepted. Repeated names are harmless because both collections are
    /// sets.
    /// </summary>
    public Validator(GameProgram program, Database db, PluginRegistry registry, AssetCatalog assets)
    {
        _program = program;
        _db = db;
        _reg = registry;
        _assets = assets;
        foreach (string variable in registry.Variables.Keys) _vars.Add(variable);
        foreach (DefaultStmt d in program.Defaults) _vars.Add(d.Name);
        foreach (DefineStmt d in program.Defines) _constants.Add(d.Name);
    }

    /// <summary>
    /// Runs every check once and returns all errors found; an empty list means nothing was wrong.
    /// The channel pass comes first because the later play and stop checks look channels up in
    /// _program.Channels.
    /// </summary>
    public List<ScriptException> Validate(string startLabel = "start")
    {
        // Channels are registered with a string literal in the script itself.
        foreach (ExprInstr instr in _program.Code.OfType<ExprInstr>())
        {
            if (instr.Expr is CallExpr call && call.Function == "renpy.music.register_channel" && call.Args.Count > 0)
            {
                // Only literal arguments can be read before the game runs. The mixer defaults to
                // "sfx", and looping is on only for a literal true third argument:
                // register_channel("ambient", "music", True) adds a looping channel on the music
                // mixer. TryAdd keeps an existing channel of that name unchanged.
                if (call.Args[0] is LiteralExpr { Value: string name })
                    _program.Channels.TryAdd(name, new AudioChannel(name,
                        call.Args.Count > 1 && call.Args[1] is LiteralExpr { Value: string mixer } ? mixer : "sfx",
                        call.Args.Count > 2 && call.Args[2] is LiteralExpr { Value: bool loop } && loop, false));
            }
        }

        if (!_program.Labels.ContainsKey(startLabel))
            Error(new SourcePos("<game>", 0), $"there is no '{startLabel}' label; the game starts there");

        foreach (DefineStmt d in _program.Defines)
            CheckExpr(d.Value, d.Pos, allowVars: false);  // a define can't ask for the player's money
        // Defaults are checked with variables allowed. Since _vars already holds every default,
        // one default may refer to another declared later in the script.
        foreach (DefaultStmt d in _program.Defaults)
        {
            if (_constants.Contains(d.Name)) Error(d.Pos, $"'{d.Name}' is both a define and a default");
            CheckExpr(d.Value, d.Pos);
        }
        // A character's name is an expression checked like a default value, so it may read
        // variables as well as defines.
        foreach (CharacterDef c in _program.Characters.Values) CheckExpr(c.Name, c.Pos);
        // For layered images, the transforms after 'at' on each layer and group are checked, along
        // with the conditions of conditional layers; a null condition has nothing to check.
        foreach (LayeredImageDef l in _program.Layered.Values)
        {
            foreach (LayerDef layer in l.Layers)
            {
                foreach (Expr at in layer.At ?? System.Array.Empty<Expr>()) TransformName(at, layer.Pos);
                foreach ((Expr, Expr) branch in layer.Branches ?? System.Array.Empty<(Expr, Expr)>())
                    if (branch.Item1 is not null) CheckExpr(branch.Item1, layer.Pos);
            }
            // Groups carry no position of their own, so their errors are reported at the layered
            // image's position.
            foreach (LayerGroup g in l.Groups.Values)
                foreach (Expr at in g.At ?? System.Array.Empty<Expr>()) TransformName(at, l.Pos);
        }

        // Instructions are checked in program order, so their errors follow the order of the
        // compiled code.
        foreach (Instr i in _program.Code) CheckInstr(i);

        // Every screen's body, including its if/for blocks.
        foreach (ScreenDef s in _program.Screens.Values) CheckScreenNodes(s.Body);

        // A style extends another (`style text is default`).
        foreach (StyleDef st in _program.Styles.Values)
            if (st.Parent is not null && !_program.Styles.ContainsKey(st.Parent)
                && !BuiltinStyleNames.Contains(st.Parent))
                Error(st.Pos, $"style '{st.Name}' is based on unknown style '{st.Parent}'"
                    + Suggest(st.Parent, _program.Styles.Keys.Concat(BuiltinStyleNames)));

        foreach (ShopDef shop in _db.Shops.Values)
            foreach (string id in shop.Items)
                if (!_db.Items.ContainsKey(id))
                    Error(new SourcePos("data/shops.yaml", 0),
                        $"shop '{shop.Id}' sells unknown item '{id}'" + Suggest(id, _db.Items.Keys));

        foreach (MapDef map in _db.Maps.Values)
        {
            // Map images and area masks are only checked when an asset catalog is available. Every
            // area's label must exist regardless.
            if (_assets is not null && !_assets.HasFile(map.Image))
                Error(new SourcePos("data/maps.yaml", 0), $"map '{map.Id}' image not found: {map.Image}");
            foreach (MapArea area in map.Areas.Values)
            {
                if (!_program.Labels.ContainsKey(area.Label))
                    Error(new SourcePos("data/maps.yaml", 0),
                        $"map '{map.Id}' area '{area.Id}' goes to label '{area.Label}', which doesn't exist"
                        + Suggest(area.Label, _program.Labels.Keys));
                if (area.Mask is not null && _assets is not null && !_assets.HasFile(area.Mask))
                    Error(new SourcePos("data/maps.yaml", 0), $"map '{map.Id}' area '{area.Id}' mask not found: {area.Mask}");
                // An area's When condition is checked as an ordinary expression with variables
                // allowed.
                if (area.When is not null)
                    CheckExpr(area.When, new SourcePos("data/maps.yaml", 0));
            }
        }
        return _errors;
    }

    /// <summary>
    /// Wraps the position and message into a ScriptException and records it; nothing is thrown, so
    /// checking continues.
    /// </summary>
    private void Error(SourcePos pos, string msg) => _errors.Add(new ScriptException(pos.File, pos.Line, msg));

    /// <summary>
    /// The nearest option to a misspelled name, so the error can say
    /// "did you mean" instead of just "no". Only close ones count: up to two
    /// typos, or a third of a long name; beyond that it stays quiet.
    /// </summary>
    public static string Suggest(string wrong, IEnumerable<string> options)
    {
        // Comparison is case-insensitive, but the option is returned in its own spelling. On a tie
        // the first option seen wins, because only a strictly smaller distance replaces best.
        string best = null;
        int bestDistance = int.MaxValue;
        foreach (string option in options)
        {
            int d = Distance(wrong.ToLowerInvariant(), option.ToLowerInvariant());
            if (d < bestDistance) { bestDistance = d; best = option; }
        }
        // The limit is max(2, length / 3) with integer division. For 'strat' (5 chars) the limit
        // is 2, and 'start' is at distance 2, so it is suggested; a 12-character name allows 4.
        // With no options best stays null and the result is empty.
        return best is not null && bestDistance <= Math.Max(2, wrong.Length / 3) ? $" (did you mean '{best}'?)" : "";
    }

    /// <summary>How many single-character changes turn one word into the other.</summary>
    private static int Distance(string a, string b)
    {
        // Edit-distance table: d[i, j] is the cost of turning the first i characters of a into the
        // first j of b. Row and column zero count pure deletions or insertions.
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Shared by jump and call instructions and by Jump/Call actions inside screens.
    /// </summary>
    private void Label(string name, SourcePos pos)
    {
        if (!_program.Labels.ContainsKey(name))
            Error(pos, $"there is no label '{name}'" + Suggest(name, _program.Labels.Keys));
    }

    private void Item(string id, SourcePos pos)
    {
        if (!_db.Items.ContainsKey(id))
            Error(pos, $"unknown item '{id}'" + Suggest(id, _db.Items.Keys)
                + " (items are listed in data/items.yaml)");
    }

    /// <summary>
    /// Accepts whatever may follow 'with': nothing, a known name, or an expression.
    /// </summary>
    private void Transition(Expr t, SourcePos pos)
    {
        switch (t)
        {
            // No transition, or a literal None, needs no check.
            case null:
            case LiteralExpr { Value: null }:
                return;
            // A bare name must be a built-in transition or a define, so after define slow =
            // Dissolve(2.0) the name 'slow' is valid.
            case NameExpr n:
                if (BuiltinTransitionNames.Contains(n.Name) || _constants.Contains(n.Name)) return;
                Error(pos, $"unknown transition '{n.Name}'"
                    + Suggest(n.Name, BuiltinTransitionNames.Concat(_constants))
                    + " (try dissolve, fade, or define one: define slow = Dissolve(2.0))");
                return;
            // Anything else, such as Dissolve(0.5) written inline, is checked as a normal
            // expression, so its function must be registered.
            default:
                CheckExpr(t, pos);
                return;
        }
    }

    /// <summary>`at left` names an ATL transform.</summary>
    private void TransformName(Expr e, SourcePos pos)
    {
        // Only a name or a call can be a transform. For bounce(0.5) the name is 'bounce', and its
        // arguments are not checked here.
        string name = e is NameExpr n ? n.Name : e is CallExpr c ? c.Function : null;
        if (name is null) { Error(pos, "after 'at', use a transform name like left or bounce(0.5)"); return; }
        // Accepted when it is an ATL builtin, a transform the game defines, or a define.
        if (Atl.Builtins.ContainsKey(name) || _program.Transforms.ContainsKey(name) || _constants.Contains(name)) return;
        // Transform(xalign=...) is one too, but its keywords are the ones ATL knows.
        if (name == "Transform" && e is CallExpr tc)
        {
            foreach (string key in tc.Named.Keys)
                if (!Atl.Properties.Contains(key))
                    Error(pos, $"Transform doesn't know the property '{key}'");
            return;
        }
        // Game transforms whose keys start with '@' are left out of the suggestions.
        Error(pos, $"unknown transform '{name}'"
            + Suggest(name, Atl.Builtins.Keys.Concat(_program.Transforms.Keys.Where(k => !k.StartsWith('@'))))
            + " (built in: left, center, right, truecenter, topleft, top, topright, offscreenleft, offscreenright)");
    }

    /// <summary>
    /// Tries the exact key first, then any key with the same tag and the same attributes in any
    /// order. "eileen happy casual" matches "eileen casual happy" but not "eileen happy", because
    /// the word counts differ; the tag must stay first.
    /// </summary>
    private bool Defined(string name)
    {
        if (_program.Images.ContainsKey(name)) return true;
        // Ren'Py ignores the order of attributes, so check a reordering too.
        string[] want = name.Split(' ');
        return _program.Images.Keys.Any(k =>
        {
            string[] have = k.Split(' ');
            return have[0] == want[0] && have.Length == want.Length
                && have.Skip(1).OrderBy(x => x).SequenceEqual(want.Skip(1).OrderBy(x => x));
        });
    }

    /// <summary>
    /// Used for scene images, which name a whole image. Without a catalog, an undefined name
    /// passes.
    /// </summary>
    private void Image(string name, SourcePos pos)
    {
        if (Defined(name)) return;
        if (_assets is not null && !_assets.HasImage(name))
            Error(pos, $"image '{name}' not found in images/" + Suggest(name, _assets.Images.Keys.Concat(_program.Images.Keys)));
    }

    /// <summary>Check a sprite's attributes against what the layeredimage (or the file) knows.</summary>
    private void SpriteAttrs(string tag, IReadOnlyList<string> attrs, SourcePos pos, string speaker = null)
    {
        // For a layered image, each attribute is asked of the definition, with any leading '-' (a
        // removal) stripped, so "-happy" is checked as "happy". Knows also receives the known
        // image names; without a catalog these are only the defined images.
        if (_program.Layered.TryGetValue(tag, out LayeredImageDef layered))
        {
            List<string> images = _assets?.Images.Keys.Concat(_program.Images.Keys).ToList() ?? _program.Images.Keys.ToList();
            foreach (string attr in attrs.Select(x => x.TrimStart('-')))
                if (!layered.Knows(attr, images))
                {
                    // If the game can't be opened here there's nothing to check live
                    // names against, so trust an auto group.
                    if (_assets is null && layered.Groups.Values.Any(g => g.Auto)) continue;
                    // Suggestions come only from layers that declare an attribute.
                    Error(pos, $"layeredimage {tag} has no attribute '{attr}'"
                        + Suggest(attr, layered.Layers.Where(l => l.Attr is not null).Select(l => l.Attr)));
                }
            return;
        }
        // Removed attributes are not part of the image name, so tag "eileen" with "happy" and
        // "-sad" looks for "eileen happy".
        List<string> addedAttrs = attrs.Where(x => !x.StartsWith('-')).ToList();
        string name = addedAttrs.Count == 0 ? tag : tag + " " + string.Join(' ', addedAttrs);
        // A bare tag passes if any defined image, or any file in images/, starts with that tag.
        if (Defined(name) || (addedAttrs.Count == 0 && _program.Images.Keys.Any(k => k.Split(' ')[0] == tag))) return;
        // Without a catalog there is nothing further to check against, so the attributes are
        // accepted.
        if (_assets is null) return;
        if (_assets.HasImage(name) || (addedAttrs.Count == 0 && _assets.HasTag(tag))) return;
        // A speaking character may have only a side image, such as "side eileen happy" or any file
        // or definition under "side eileen", and that is enough.
        if (speaker is not null
            && (_assets.HasImage("side " + name) || _assets.HasTag("side " + tag)
                || _program.Images.Keys.Any(k => k.StartsWith("side " + tag)))) return;
        if (!_assets.HasTag(tag)) { Error(pos, $"no images found for '{tag}' in images/"); return; }
        // Lists what exists for the tag by cutting "tag " off each key. For tag "eileen" with
        // files "eileen happy" and "eileen", the text is "happy, (none)".
        string available = string.Join(", ", _assets.ImagesForTag(tag)
            .Select(k => k.Length <= tag.Length ? "(none)" : k[(tag.Length + 1)..]));
        Error(pos, $"unknown expression \"{string.Join(' ', addedAttrs)}\" for {speaker ?? tag} (found: {available})");
    }

    /// <summary>
    /// A show expression is checked as an expression; a scene names a whole image; a show goes
    /// through the sprite attribute checks. Transforms, zorder and the statement's transition are
    /// checked after that.
    /// </summary>
    private void CheckShow(ShowStmt s, SourcePos pos, bool scene)
    {
        if (s.Expression is not null) CheckExpr(s.Expression, pos);
        else if (scene) Image(s.Attributes.Count == 0 ? s.Tag : s.Tag + " " + string.Join(' ', s.Attributes), pos);
        else SpriteAttrs(s.Tag, s.Attributes, pos);
        foreach (Expr at in s.At) TransformName(at, pos);
        if (s.Zorder is not null) CheckExpr(s.Zorder, pos);
        Transition(s.Transition, pos);
    }

    /// <summary>
    /// Dispatches on the instruction type. Types with no case, and guarded cases whose condition
    /// fails, add no error.
    /// </summary>
    private void CheckInstr(Instr i)
    {
        SourcePos pos = i.Pos;
        switch (i)
        {
            case SayInstr say:
                CheckSay(say);
                break;
            // Option conditions are checked first, then the text tags and [names] in every
            // option's text.
            case MenuInstr m:
                if (m.Prompt is not null) CheckSay(m.Prompt);
                foreach (MenuOption o in m.Options)
                    if (o.Condition is not null) CheckExpr(o.Condition, pos);
                foreach (MenuOption o in m.Options) CheckInterpolation(o.Text, pos);
                break;
            // A scene without an image still has its transition checked. The scene's transition
            // and the shown image's transition are separate fields, and both are checked.
            case SceneInstr sc:
                if (sc.S.Show is not null) CheckShow(sc.S.Show, pos, scene: true);
                Transition(sc.S.Transition, pos);
                break;
            case ShowInstr sh:
                CheckShow(sh.S, pos, scene: false);
                break;
            case HideInstr hi:
                Transition(hi.S.Transition, pos);
                break;
            case WithInstr w:
                Transition(w.Transition, pos);
                break;
            // The channel must be built in or registered during the channel pass; the files are
            // then checked as audio.
            case PlayInstr play:
                if (!_program.Channels.ContainsKey(play.S.Channel))
                    Error(pos, $"unknown channel '{play.S.Channel}'"
                        + Suggest(play.S.Channel, _program.Channels.Keys) + " (music, sound, voice, audio, or register your own)");
                CheckAudio(play.S.Files, pos);
                break;
            // A voice statement without a file matches no case and is accepted.
            case VoiceInstr v when v.S.File is not null:
                CheckAudio(v.S.File, pos);
                break;
            // The guard makes this case match only unknown channels; stopping a known channel
            // matches nothing and is accepted.
            case StopInstr st when !_program.Channels.ContainsKey(st.Channel):
                Error(pos, $"unknown channel '{st.Channel}'" + Suggest(st.Channel, _program.Channels.Keys));
                break;
            case WindowInstr win:
                Transition(win.Transition, pos);
                break;
            // Input stores text, so the hint suggests a string default, while the assignment case
            // below suggests 0. The arguments are checked even when the variable is rejected.
            case InputInstr input:
                if (_constants.Contains(input.Variable))
                    Error(pos, $"'{input.Variable}' is a define (a constant) and can't be changed; use default instead");
                else if (!_vars.Contains(input.Variable))
                    Error(pos, $"unknown variable '{input.Variable}'" + Suggest(input.Variable, _vars)
                        + $" (declare it first with: default {input.Variable} = \"\")");
                foreach (Expr x in input.Args) CheckExpr(x, pos);
                foreach (Expr x in input.Named.Values) CheckExpr(x, pos);
                break;
            case PauseInstr { Seconds: not null } p:
                CheckExpr(p.Seconds, pos);
                break;
            case JumpInstr j:
                Label(j.Target, pos);
                break;
            case CallInstr c:
                Label(c.Target, pos);
                break;
            case JumpIfFalseInstr jf:
                CheckExpr(jf.Condition, pos);
                break;
            case ExprInstr s:
                CheckExpr(s.Expr, pos);
                break;
            // A define cannot be assigned, and any other target must be a declared variable. The
            // value is checked in every case.
            case AssignInstr a:
                if (_constants.Contains(a.Variable))
                    Error(pos, $"'{a.Variable}' is a define (a constant) and can't be changed; use default instead");
                else if (!_vars.Contains(a.Variable))
                    Error(pos, $"unknown variable '{a.Variable}'" + Suggest(a.Variable, _vars)
                        + $" (declare it first with: default {a.Variable} = 0)");
                CheckExpr(a.Value, pos);
                break;
            case GiveInstr g:
                Item(g.Item, pos);
                if (g.Count is not null) CheckExpr(g.Count, pos);
                break;
            case BuyInstr b:
                Item(b.Item, pos);
                if (b.Price is not null) CheckExpr(b.Price, pos);
                break;
            // Matches only an unknown shop; a known shop needs no further check.
            case ShopInstr sh when !_db.Shops.ContainsKey(sh.Shop):
                Error(pos, $"unknown shop '{sh.Shop}'" + Suggest(sh.Shop, _db.Shops.Keys)
                    + " (shops are listed in data/shops.yaml)");
                break;
            // The goal area is only checked when the map itself exists.
            case MapInstr m:
                if (!_db.Maps.TryGetValue(m.Map, out MapDef map))
                    Error(pos, $"unknown map '{m.Map}'" + Suggest(m.Map, _db.Maps.Keys) + " (maps are listed in data/maps.yaml)");
                else if (m.Goal is not null && !map.Areas.ContainsKey(m.Goal))
                    Error(pos, $"map '{m.Map}' has no area '{m.Goal}'" + Suggest(m.Goal, map.Areas.Keys));
                break;
            // The mask path comes from the catalog's HotspotMask for the id, so this check needs a
            // catalog.
            case HotspotInstr h:
                if (_assets is not null && !_assets.HasFile(_assets.HotspotMask(h.Id)))
                    Error(pos, $"hotspot mask not found: {_assets.HotspotMask(h.Id)}");
                break;
            // Hiding an unknown screen is allowed. Its arguments and transition are still checked.
            case ScreenCmdInstr sc:
                if (!_program.Screens.ContainsKey(sc.S.Name) && sc.S.Command != "hide")
                    Error(pos, $"unknown screen '{sc.S.Name}'" + Suggest(sc.S.Name, _program.Screens.Keys)
                        + $" (define it with: screen {sc.S.Name}():)");
                foreach (Expr a in sc.S.Args) CheckExpr(a, pos);
                Transition(sc.S.Transition, pos);
                break;
            // For MinArgs 2 and MaxArgs 2 the message says "takes 2 values"; for 1 and 3 it says
            // "takes 1 to 3 values". Arguments are checked even when the command or the count is
            // wrong.
            case PluginInstr pl:
                if (!_reg.Commands.TryGetValue(pl.Command, out CommandInfo info))
                    Error(pos, $"unknown statement '{pl.Command}'");
                else if (pl.Args.Count < info.MinArgs || pl.Args.Count > info.MaxArgs)
                    Error(pos, $"'{pl.Command}' takes {(info.MinArgs == info.MaxArgs ? info.MinArgs.ToString() : $"{info.MinArgs} to {info.MaxArgs}")} values but got {pl.Args.Count}");
                foreach (Expr a in pl.Args) CheckExpr(a, pos);
                break;
        }
    }

    /// <summary>Check a screen's nodes, recursing into its if/for blocks.</summary>
    private void CheckScreenNodes(IReadOnlyList<SNode> nodes)
    {
        // Nodes of other kinds match no case and are skipped; child lists are checked depth first.
        foreach (SNode node in nodes)
            switch (node)
            {
                case SElement el:
                    foreach (Expr a in el.Positional) CheckScreenExpr(a, el.Pos);
                    foreach (var (_, v) in el.Props) CheckScreenExpr(v, el.Pos);
                    CheckScreenNodes(el.Children);
                    break;
                // Each branch of an if is checked; a branch whose condition is null only has its
                // body checked.
                case SIf si:
                    foreach (var (cond, body) in si.Branches)
                    {
                        if (cond is not null) CheckScreenExpr(cond, si.Pos);
                        CheckScreenNodes(body);
                    }
                    break;
                case SFor sf:
                    CheckScreenExpr(sf.Seq, sf.Pos);
                    CheckScreenNodes(sf.Body);
                    break;
                case SDefault sd:
                    CheckScreenExpr(sd.Value, sd.Pos);
                    break;
                case SAssign sa:
                    CheckScreenExpr(sa.Value, sa.Pos);
                    break;
                // A screen may include another screen only if that screen is defined.
                case SUse use:
                    if (!_program.Screens.ContainsKey(use.Screen))
                        Error(use.Pos, $"unknown screen '{use.Screen}'" + Suggest(use.Screen, _program.Screens.Keys));
                    foreach (Expr a in use.Args) CheckScreenExpr(a, use.Pos);
                    break;
            }
    }

    /// <summary>A screen's expressions see the game's data plus its own for-variables.</summary>
    private void CheckScreenExpr(Expr e, SourcePos pos)
    {
        // Unlike CheckExpr, bare names are not looked up, since screen parameters and
        // for-variables are not in _vars. Literals and names fall through with no check.
        switch (e)
        {
            case ListExpr le:
                foreach (Expr x in le.Items) CheckScreenExpr(x, pos);
                break;
            case IndexExpr i:
                CheckScreenExpr(i.Target, pos);
                CheckScreenExpr(i.Index, pos);
                break;
            case MemberExpr m:
                CheckScreenExpr(m.Target, pos);
                break;
            case UnaryExpr u:
                CheckScreenExpr(u.Operand, pos);
                break;
            case BinaryExpr b:
                CheckScreenExpr(b.Left, pos);
                CheckScreenExpr(b.Right, pos);
                break;
            case CondExpr c:
                CheckScreenExpr(c.Condition, pos);
                CheckScreenExpr(c.Then, pos);
                CheckScreenExpr(c.Else, pos);
                break;
            case CallExpr call:
                // Screen calls may also name a game transform. An unknown function is reported,
                // but its arguments are still walked.
                if (!_reg.Functions.ContainsKey(call.Function) && !_program.Transforms.ContainsKey(call.Function))
                    Error(pos, $"unknown function '{call.Function}'" + Suggest(call.Function, _reg.Functions.Keys));
                string first = call.Args.Count > 0 && call.Args[0] is LiteralExpr { Value: string s } ? s : null;
                // A string first argument must name a label for Jump or Call, and a screen for
                // Show, ToggleScreen or ShowTransient. Jump("ending") needs a label called ending.
                if (first is not null && call.Function is "Jump" or "Call") Label(first, pos);
                if (first is not null && call.Function is "Show" or "ToggleScreen" or "ShowTransient" && !_program.Screens.ContainsKey(first))
                    Error(pos, $"unknown screen '{first}'" + Suggest(first, _program.Screens.Keys));
                foreach (Expr a in call.Args) CheckScreenExpr(a, pos);
                foreach (Expr a in call.Named.Values) CheckScreenExpr(a, pos);
                break;
        }
    }

    /// <summary>
    /// Checks the speaker, any sprite attributes after the speaker, and the text.
    /// </summary>
    private void CheckSay(SayInstr s)
    {
        // A speaker given as a literal name string is not a character and is skipped. 'extend'
        // passes without a definition unless the game defines a character by that name. When the
        // character has an image tag, its attributes are checked with the speaker enabling the
        // side-image fallback.
        if (s.Speaker is not null && !s.SpeakerIsName)
            if (s.Speaker != "extend" || _program.Characters.ContainsKey("extend"))   // Ren'Py's own speaker
                if (!_program.Characters.TryGetValue(s.Speaker, out CharacterDef c))
                    Error(s.Pos, $"unknown character '{s.Speaker}'" + Suggest(s.Speaker, _program.Characters.Keys)
                        + $" (define it with: define {s.Speaker} = Character(\"Name\"))");
                else if (s.Attributes.Count > 0 && c.ImageTag is not null)
                    SpriteAttrs(c.ImageTag, s.Attributes, s.Pos, speaker: s.Speaker);
        CheckInterpolation(s.Text, s.Pos);
    }

    /// <summary>
    /// A sound can be a file name, a list of them, or a bare name that stands
    /// for an `audio.` define; anything else is checked as an expression.
    /// </summary>
    private void CheckAudio(Expr e, SourcePos pos)
    {
        // A bare name that is neither a variable nor a define stands for an audio.<name> define:
        // its string value is the file if it has one; otherwise the name itself is taken as the
        // file name.
        List<string> files;
        if (e is NameExpr n && !_vars.Contains(n.Name) && !_constants.Contains(n.Name))
            files = new List<string> { _program.Defines.FirstOrDefault(d => d.Name == "audio." + n.Name)?.Value is LiteralExpr { Value: string s } ? s : n.Name };
        else if (e is LiteralExpr { Value: string file })
            files = new List<string> { file };
        else if (e is ListExpr list)
            files = list.Items.Select(x => (x as LiteralExpr)?.Value as string).OfType<string>().ToList();
        else { CheckExpr(e, pos); return; }

        foreach (string file in files)
        {
            // A leading <...> clause is cut off, so "<from 5>song.ogg" is looked up as "song.ogg".
            // If no '>' follows, the whole string is used.
            string name = file.StartsWith('<') && file.IndexOf('>') is var gt and > 0 ? file[(gt + 1)..] : file;
            if (_assets is not null && _assets.AudioPath(name) is null)
                Error(pos, $"sound file not found: {name} (put it in audio/)");
        }
    }

    /// <summary>Text tags and square-bracket interpolation: {b} unclosed, [typo] with no variable.</summary>
    private void CheckInterpolation(string text, SourcePos pos)
    {
        // Each message from TextTags.Check becomes its own error at the same position.
        foreach (string problem in TextTags.Check(text)) Error(pos, problem);
        // The lookbehind skips [[, so doubled brackets are not read as interpolation. A dotted
        // name such as [player.name] is looked up whole, as one string.
        foreach (Match m in Regex.Matches(text, @"(?<!\[)\[([A-Za-z_][A-Za-z0-9_.]*)\]"))
        {
            string name = m.Groups[1].Value;
            // A define or a variable satisfies the check, but suggestions come only from
            // variables.
            if (!_vars.Contains(name) && !_constants.Contains(name))
                Error(pos, $"unknown variable '{name}' in [{name}]" + Suggest(name, _vars));
        }
    }

    /// <summary>
    /// allowVars is passed down to every nested expression, so each operand of a define is also
    /// limited to constants.
    /// </summary>
    private void CheckExpr(Expr e, SourcePos pos, bool allowVars = true)
    {
        switch (e)
        {
            case NameExpr n:
                if (!_constants.Contains(n.Name) && !(allowVars && _vars.Contains(n.Name)))
                    Error(pos, $"unknown variable '{n.Name}'" + Suggest(n.Name, _vars.Concat(_constants)));
                break;
            case ListExpr le:
                foreach (Expr x in le.Items) CheckExpr(x, pos, allowVars);
                break;
            case IndexExpr i:
                CheckExpr(i.Target, pos, allowVars);
                CheckExpr(i.Index, pos, allowVars);
                break;
            case MemberExpr m:
                CheckExpr(m.Target, pos, allowVars);
                break;
            case UnaryExpr u:
                CheckExpr(u.Operand, pos, allowVars);
                break;
            case BinaryExpr b:
                CheckExpr(b.Left, pos, allowVars);
                CheckExpr(b.Right, pos, allowVars);
                break;
            case CondExpr c:
                CheckExpr(c.Condition, pos, allowVars);
                CheckExpr(c.Then, pos, allowVars);
                CheckExpr(c.Else, pos, allowVars);
                break;
            case CallExpr call:
                // Character(...) is rejected anywhere an expression is checked, and its arguments
                // are not visited.
                if (call.Function == "Character")
                {
                    Error(pos, "Character(...) only works in: define name = Character(\"Name\")");
                    break;
                }
                // An unknown function stops here, so its arguments are not checked either.
                if (!_reg.Functions.ContainsKey(call.Function))
                {
                    Error(pos, $"unknown function '{call.Function}'" + Suggest(call.Function, _reg.Functions.Keys));
                    break;
                }
                foreach (Expr a in call.Args) CheckExpr(a, pos, allowVars);
                foreach (Expr a in call.Named.Values) CheckExpr(a, pos, allowVars);
                // A string-literal first argument gets a check specific to the function: item
                // functions need a known item, flag a declared variable, visited an area in some
                // map, clicked a hotspot id found anywhere in the code, and db a path that
                // TryLookup resolves.
                string first = call.Args.Count > 0 && call.Args[0] is LiteralExpr { Value: string s } ? s : null;
                if (first is not null)
                {
                    if (BuiltinFunctions.ItemFunctions.Contains(call.Function)) Item(first, pos);
                    else if (call.Function == "flag" && !_vars.Contains(first))
                        Error(pos, $"unknown flag '{first}'" + Suggest(first, _vars) + $" (declare it with: default {first} = False)");
                    else if (call.Function == "visited" && !_db.Maps.Values.Any(m => m.Areas.ContainsKey(first)))
                        Error(pos, $"no map has an area '{first}'" + Suggest(first, _db.Maps.Values.SelectMany(m => m.Areas.Keys)));
                    else if (call.Function == "clicked" && !_program.Code.OfType<HotspotInstr>().Any(h => h.Id == first))
                        Error(pos, $"there is no hotspot '{first}'" + Suggest(first, _program.Code.OfType<HotspotInstr>().Select(h => h.Id)));
                    else if (call.Function == "db" && !_db.TryLookup(first, out _))
                        Error(pos, $"nothing at '{first}' in the data files");
                }
                // count(tag: "x") needs at least one item carrying tag "x".
                if (call.Function == "count" && call.Named.TryGetValue("tag", out Expr tagExpr)
                    && tagExpr is LiteralExpr { Value: string tag } && !_db.Items.Values.Any(i => i.Tags.Contains(tag)))
                    Error(pos, $"no item has the tag '{tag}'");
                break;
        }
    }

    public static readonly HashSet<string> Transitions = new() { "fade", "dissolve", "none", "slowfade", "slowdissolve" };
    public static readonly HashSet<string> Positions = new() { "left", "center", "right", "farleft", "farright" };

    /// <summary>
    /// Built once when the type is first used: the display library's transitions plus three extra
    /// names.
    /// </summary>
    private static readonly HashSet<string> BuiltinTransitionNames =
        Displayables.BuiltinTransitions().Keys.Concat(new[] { "slowfade", "slowdissolve", "none" }).ToHashSet();

    /// <summary>The styles a screen can name without defining them.</summary>
    private static readonly string[] BuiltinStyleNames =
        ["default", "text", "button", "button_text", "image_button", "frame", "window", "label", "label_text",
         "vbox", "hbox", "fixed", "grid", "bar", "vbar", "viewport", "input", "image", "imagemap", "hotspot",
         "mousearea", "side"];
}
