/*
 * Interprets a compiled story one instruction at a time and hands the host a RuntimeEvent whenever
 * the story must wait, plus a queue of effects such as audio, transitions, hides and notifications
 * that TakeEffects drains. Answer methods such as Continue, Choose, SubmitInput, PickArea,
 * ClickHotspot, Hyperlink and RunAction move the instruction pointer and call Run. Run loops Step
 * until one returns an event, and turns JumpSignal exceptions into jumps or calls. GameState holds
 * what saves and rollback carry, and a serialised copy is taken before every stop except the
 * ending. The second half builds UiNode trees from screen definitions by resolving style chains
 * and spreading shorthand properties, and runs button, bar and input actions against the same
 * state.
 */
using CVNEngine.Data;
using CVNEngine.Plugins;
using CVNEngine.Script;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CVNEngine.Runtime;

/// <summary>
/// The story interpreter. It walks the labels the compiler produced, stops at
/// every line, menu and screen for the UI to show, and resumes when the UI
/// calls back. No UI framework involved.
/// </summary>
public sealed class VnRuntime
{
    /// <summary>
    /// The compiled program: instructions, labels, characters, images, screens, styles and
    /// channels. RegisterChannel writes into its Channels table, so a registered channel is visible
    /// to anything else holding this program object.
    /// </summary>
    public GameProgram Program { get; }
    /// <summary>
    /// Replaced wholesale by Start, Restore, Rollback and PrepareIdle, so callers must read State
    /// again after those calls rather than keep an old reference.
    /// </summary>
    public GameState State { get; private set; } = new();
    public Database Database { get; }
    public PluginRegistry Registry { get; }

    /// <summary>
    /// Data that outlives every run, every save slot and rollback (the lines
    /// already seen, for one). Passed in by the host.
    /// </summary>
    public PersistentData Persistent { get; }

    /// <summary>What the loop stopped at, so Rollback() can repaint it.</summary>
    public RuntimeEvent? Current { get; private set; }

    /// <summary>
    /// How many stops are kept for rollback, so a long sitting can't grow
    /// without bound. 0 turns rollback off.
    /// </summary>
    public int RollbackLimit { get; set; } = 200;

    /// <summary>
    /// Useful art that otherwise has no way into a story: the host points this
    /// at its image names so a side image can be found by who's speaking and
    /// layered images can find their files. Null leaves those lookups off.
    /// Called each time it's needed, so a folder that's still copying images
    /// catches up a moment later.
    /// </summary>
    public Func<IEnumerable<string>>? ImageNames { get; set; }

    public object? Tooltip { get; set; }

    /// <summary>
    /// Renpy.style: styles derive from one another through Parent, so merging
    /// one re-resolves every style above it in the chain and caches the
    /// result (or every say line would redo the chain walk).
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>> _styleCache = new();
    /// <summary>
    /// Filled once in the constructor. Interpolation, AudioFiles and EvalName consult it after game
    /// variables, so a variable of the same name hides a define there.
    /// </summary>
    private readonly Dictionary<string, object?> _constants = new(); // transitions + defines
    private readonly List<string> _history = new();  // serialised states, for rollback
    /// <summary>
    /// Effects queued since the last TakeEffects. Rollback and Restore discard pending ones,
    /// because they belong to a stop that is no longer shown.
    /// </summary>
    private readonly List<Effect> _effects = new();
    /// <summary>
    /// Keyed by Compiler.InlineKey of the show line's position. A sprite stores only that key, and
    /// ResolveSprite evaluates the expression again each time it is drawn.
    /// </summary>
    private readonly Dictionary<string, Expr> _showExpressions = new();
    private readonly Evaluator _eval;
    private readonly TransformRunner _transforms;

    // the last say line, so 'extend' can carry it on
    private string? _lastSpeaker;
    /// <summary>
    /// Whether the previous say line also went to the NVL list, so an 'extend' line rewrites the
    /// last NVL entry as well as the log.
    /// </summary>
    private bool _lastNvl;

    // voice queued for the next say line, and whether the current one plays on
    private List<string>? _pendingVoice;
    /// <summary>
    /// Set by 'voice sustain' and cleared by the next say line, so it keeps the playing voice
    /// through exactly one more line.
    /// </summary>
    private bool _voiceSustain;
    /// <summary>
    /// True from a voice starting until VoiceForSay stops it, so a line without its own voice stops
    /// the previous one only when one is playing.
    /// </summary>
    private bool _voicePlaying;

    /// <summary>
    /// Sets the static translation hooks, builds the evaluator and transform runner, fills the
    /// constant table and indexes inline show expressions. It doesn't start the story, so Start,
    /// Restore or PrepareIdle must follow.
    /// </summary>
    public VnRuntime(GameProgram program, Database database, PluginRegistry registry,
                     PersistentData? persistent = null)
    {
        // Both assignments are static, so the runtime constructed last decides which program
        // Translation reads and how Values translates strings.
        Script.Translation.Program = program;
        Values.Translate = Translation.Str;
        Program = program;
        Database = database;
        Registry = registry;
        Persistent = persistent ?? new PersistentData();
        _eval = new Evaluator(registry, database, _constants);

        // Transitions and defines. Evaluated once, up front; a define may refer
        // to another define, so they're done in order.
        foreach (var (name, t) in Displayables.BuiltinTransitions())
            _constants[name] = t;
        // Fade parts in seconds: 1 out, 0 hold, 1 in, 2 in all. Because these two are set after
        // the built-in table, they win over a built-in of the same name, and a game define set
        // below wins over them.
        _constants["slowfade"] = new TransitionSpec("fade", 2) { Out = 1, Hold = 0, In = 1 };
        _constants["slowdissolve"] = new TransitionSpec("dissolve", 1.5);
        foreach (var d in program.Defines)
            _constants[d.Name] = _eval.Eval(d.Value, State, d.Pos);

        _transforms = new TransformRunner(program, _eval, _constants);

        // Collect the expressions behind inline 'show expression' and
        // 'scene expression' lines so ResolveSprite() finds them with a
        // dictionary lookup. The key is the instruction's source position,
        // stable across runs.
        foreach (var ins in program.Code)
        {
            // Only the inline expression form is indexed. DoShow later computes the same key from
            // the same position for non-string results, which is how ResolveSprite finds the
            // expression again.
            if (ins is ShowInstr si && si.S?.Expression is { } se1)
                _showExpressions[Compiler.InlineKey(si.Pos)] = se1;
            else if (ins is SceneInstr sci && sci.S?.Show?.Expression is { } se2)
                _showExpressions[Compiler.InlineKey(sci.Pos)] = se2;
        }
    }

    /// <summary>A transition or define by name, or null.</summary>
    public object? Define(string name) => _constants.TryGetValue(name, out var v) ? v : null;

    // ---- starting, resuming, saving ----

    /// <summary>Run from a label (new game). Stops at the first say/menu/end.</summary>
    public RuntimeEvent Start(string label = "start")
    {
        // Each new game gets a fresh state. The three seeded variables exist first, so a plugin
        // variable or default with the same name replaces them.
        State = new GameState();
        State.Vars["money"] = 0.0;
        State.Vars["_return"] = null;
        State.Vars["quick_menu"] = true;
        // Plugin container variables first, then game defaults; a default with
        // the same name wins.
        foreach (var (k, v) in Registry.Variables) State.Vars[k] = v;
        // Defaults run in declaration order against the state built so far, so one default can
        // read those above it. A default that fails throws here, unlike in PrepareIdle.
        foreach (var d in Program.Defaults) State.Vars[d.Name] = _eval.Eval(d.Value, State, d.Pos);
        if (!Program.Labels.TryGetValue(label, out var ip))
            throw new ScriptRuntimeException(new SourcePos("<game>", 0), $"there is no label '{label}'");
        // Rollback history from an earlier game is dropped, so Rollback can't step back into it.
        _history.Clear();
        // SetIp also records the label and offset, which Restore uses to relocate a save into a
        // changed script.
        SetIp(ip);
        Game.Bind(this);
        // Start callbacks run after Game.Bind and before the first Run, so state they set is in
        // place when the first stop is built.
        foreach (var cb in Registry.OnStart) cb();
        // Label callbacks hear about the first label too, the same as every
        // label reached later.
        foreach (var cb in Registry.OnLabel) cb(label);
        return Run();
    }

    public List<Effect> TakeEffects()
    {
        // The list is copied before clearing, so the caller gets each effect exactly once. Effects
        // added while the host handles the list wait for the next call.
        var result = _effects.ToList();
        _effects.Clear();
        return result;
    }

    /// <summary>
    /// Evaluate an expression against the game's live state. The result isn't
    /// kept anywhere and the game doesn't move.
    /// </summary>
    public object? Evaluate(Expr e)
    {
        Game.Bind(this);
        // A script error raised here reports the position "<eval>".
        return _eval.Eval(e, State, new SourcePos("<eval>", 0));
    }

    /// <summary>What a say line's speaker turns into on screen (character.name may be an expression).</summary>
    public string DisplayName(string speakerId)
    {
        // An id that isn't a character comes back unchanged. Otherwise the name expression is
        // evaluated and interpolated now, so a name held in a variable follows it.
        if (!Program.Characters.TryGetValue(speakerId, out var c)) return speakerId;
        return Interpolate(Values.Display(_eval.Eval(c.Name, State, c.Pos)), c.Pos);
    }

    /// <summary>Move past a say line or a pause. An ending stays put.</summary>
    public RuntimeEvent Continue()
    {
        // A null Current, before Start, falls to the default branch and throws. So do menus,
        // inputs, maps, hotspots and called screens, which each have their own answer method.
        switch (Current)
        {
            // These stops leave Ip on the instruction that produced them, so Advance moves past it
            // before running on.
            case SayEvent or PauseEvent or InventoryEvent or ShopEvent:
                Advance();
                return Run();
            case EndEvent:
                // An ending doesn't advance, so every further Continue returns the same EndEvent.
                return Current;
            default:
                throw new InvalidOperationException($"Continue() doesn't answer {Current?.GetType().Name}");
        }
    }

    /// <summary>
    /// Follow a text hyperlink: "jump:label" jumps there; "call:label" or a
    /// bare label calls it, so the label can return.
    /// </summary>
    public RuntimeEvent Hyperlink(string target)
    {
        var pos = new SourcePos("<link>", 0);
        // Both prefixes are five characters long, so the slice leaves only the label: "jump:cave"
        // jumps to "cave" with nothing pushed on the call stack.
        if (target.StartsWith("jump:")) { SetIp(LabelIp(target[5..], pos)); return Run(); }
        var label = target.StartsWith("call:") ? target[5..] : target;
        // The return address is the current instruction, not the next one. When the called label
        // returns, the stop that held the link runs again and is shown anew.
        State.CallStack.Add(Frame(State.Ip));
        SetIp(LabelIp(label, pos));
        return Run();
    }

    /// <summary>Pick a menu choice by its index among all the menu's options.</summary>
    public RuntimeEvent Choose(int index)
    {
        // Both checks are needed: Current must be a menu, and the instruction under Ip must be the
        // menu it came from, because that instruction's options hold the jump targets.
        if (Current is not MenuEvent menu || Program.Code[State.Ip] is not MenuInstr instr)
            throw new InvalidOperationException("no menu is showing");
        // The index counts every option, hidden ones included. Checking it against the visible
        // choices keeps a hidden option from being picked. With options A, B (hidden) and C,
        // choosing 2 picks C and choosing 1 throws.
        if (!menu.Choices.Any(c => c.Index == index))
            throw new ArgumentOutOfRangeException(nameof(index));
        // Target is an instruction index from the compiler, so SetIp uses it directly without a
        // label lookup or OnLabel callbacks.
        SetIp(instr.Options[index].Target);
        return Run();
    }

    public RuntimeEvent SubmitInput(string text)
    {
        if (Current is not InputEvent || Program.Code[State.Ip] is not InputInstr input)
            throw new InvalidOperationException("no input is showing");
        // The typed text is trimmed and stored as a string, replacing any value the variable had.
        State.Vars[input.Variable] = text.Trim();
        Advance();
        return Run();
    }

    /// <summary>
    /// Go to a map area's label. With a goal set, every other area is a side
    /// trip that returns to the map.
    /// </summary>
    public RuntimeEvent PickArea(string areaId)
    {
        if (Current is not MapEvent map || Program.Code[State.Ip] is not MapInstr instr)
            throw new InvalidOperationException("no map is showing");
        var area = map.Areas.FirstOrDefault(a => a.Id == areaId) ?? throw new ArgumentException($"no area '{areaId}'");
        // An unavailable area leaves the map showing and isn't marked visited.
        if (!area.Available) return Current;
        State.Visited.Add(areaId);
        var ip = LabelIp(area.Label, instr.Pos);
        // When the map has a goal, a non-goal area is entered as a call that returns to the map
        // instruction itself, so returning shows the map again. The goal area, and every area on a
        // map without a goal, is a plain jump.
        if (instr.Goal != null && !area.IsGoal)
            State.CallStack.Add(Frame(State.Ip));
        SetIp(ip);
        return Run();
    }

    public RuntimeEvent ClickHotspot()
    {
        if (Current is not HotspotEvent hotspot)
            throw new InvalidOperationException("no hotspot is waiting");
        // The id is recorded before moving past the hotspot instruction, so script lines after it
        // can already test it.
        State.Clicked.Add(hotspot.Id);
        Advance();
        return Run();
    }

    /// <summary>Buy one of an item in the open shop. False when the money doesn't reach.</summary>
    public bool ShopBuy(string itemId)
    {
        if (Current is not ShopEvent shop)
            throw new InvalidOperationException("no shop is open");
        // The item is looked up in the event's own list, so only items this shop sells can be
        // bought.
        var entry = shop.Items.FirstOrDefault(i => i.Item.Id == itemId) ?? throw new ArgumentException($"'{itemId}' isn't sold here");
        if (!entry.CanAfford) return false;
        // The item's listed price is paid. No snapshot is taken for a purchase.
        BuyItem(entry.Item, entry.Item.Price);
        // The event is rebuilt so affordability and owned counts reflect the new money. The game
        // stays on the same stop, and Run isn't called.
        Current = MakeShopEvent(shop.Shop);
        return true;
    }

    /// <summary>
    /// Two snapshots are needed: the last is the stop now showing, and the one before it is where a
    /// rollback goes. With RollbackLimit at 1 the list never reaches two, so rollback stays off, as
    /// it does at 0.
    /// </summary>
    public bool CanRollback => _history.Count >= 2;

    /// <summary>Go back to the previous stop. Stays put when there's none.</summary>
    public RuntimeEvent Rollback()
    {
        if (!CanRollback) return Current;
        // Example: with snapshots [A, B, C] while C shows, both removals leave [A] and B is
        // restored. Run then re-executes B's stop instruction, whose Snapshot puts B back, giving
        // [A, B].
        _history.RemoveAt(_history.Count - 1);   // the stop showing now
        var previous = _history[^1];
        _history.RemoveAt(_history.Count - 1);   // Run() snapshots it again
        // Deserialising builds a new object, so later changes to State can't alter the stored
        // snapshot. Persistent data such as seen lines lives outside State and isn't rolled back.
        State = GameState.Deserialize(previous);
        _effects.Clear();
        return Run();
    }

    /// <summary>The state to save: the one taken at the current stop, so a load shows it again.</summary>
    public GameState StateForSave() =>
        _history.Count > 0 ? GameState.Deserialize(_history[^1]) : State.Clone();

    /// <summary>
    /// Load a saved state. A save made with another version of the script is
    /// moved to the same offset within the same labels.
    /// </summary>
    public RuntimeEvent Restore(GameState state, string? savedHash = null)
    {
        // A save made under a different program hash can't trust its raw instruction indexes, so
        // the Ip and every return address are rebuilt from label plus offset. With a matching
        // hash, or no hash given, the saved indexes are used as they are.
        if (savedHash != null && savedHash != Program.Hash)
        {
            state.Ip = Relocate(state.IpLabel, state.IpOffset);
            foreach (var frame in state.CallStack)
                frame.ReturnIp = Relocate(frame.ReturnLabel, frame.ReturnOffset);
        }
        // History starts empty after a load, so rollback can't reach back past it. Run re-executes
        // the stop at the saved Ip so that it shows again.
        State = state;
        _history.Clear();
        _effects.Clear();
        return Run();
    }

    private int Relocate(string label, int offset)
    {
        if (!Program.Labels.TryGetValue(label, out var start))
            throw new ScriptRuntimeException(new SourcePos("<save>", 0), $"this save was made in label '{label}', which no longer exists");
        // The offset is clamped to the label's last instruction, one before LabelEnds. Example: a
        // label spanning 40 up to 50 with a saved offset of 12 gives Min(52, 49) = 49.
        return Math.Min(start + offset, Program.LabelEnds[label] - 1);
    }

    // ---- the loop ----

    private void SetIp(int ip)
    {
        State.Ip = ip;
        var instr = Program.Code[ip];
        // The label and offset are kept beside the raw index so that Relocate can move a save into
        // a changed script.
        State.IpLabel = instr.Label;
        State.IpOffset = instr.Offset;
    }

    private void Advance() => SetIp(State.Ip + 1);

    private CallFrame Frame(int returnIp)
    {
        // The return address is also recorded as label and offset, so Restore relocates call
        // frames the same way as the Ip.
        var instr = Program.Code[returnIp];
        return new CallFrame { ReturnIp = returnIp, ReturnLabel = instr.Label, ReturnOffset = instr.Offset };
    }

    private int LabelIp(string label, SourcePos pos)
    {
        // An unknown label throws before any callback runs.
        if (!Program.Labels.TryGetValue(label, out var ip))
            throw new ScriptRuntimeException(pos, $"there is no label '{label}'");
        // OnLabel fires on each lookup, so jumps, calls, hyperlinks, map areas and button actions
        // all report the label they enter. Compiler gotos and menu targets don't pass through here
        // and don't report.
        foreach (var cb in Registry.OnLabel) cb(label);
        return ip;
    }

    private void Snapshot()
    {
        // The state is stored as a serialised string, so later changes to State can't reach it.
        _history.Add(State.Serialize());
        // Only the newest RollbackLimit snapshots are kept, and the oldest is dropped first.
        if (_history.Count > RollbackLimit) _history.RemoveAt(0);
    }

    /// <summary>
    /// Run steps until Step returns an event. A JumpSignal thrown during a step becomes a jump, or
    /// a call that returns to the instruction after the one that threw, so the rest of that
    /// instruction isn't run again on return.
    /// </summary>
    private RuntimeEvent Run()
    {
        Game.Bind(this);
        for (int steps = 0; ; steps++)
        {
            // The counter covers every step taken without reaching a stop, jumps from signals
            // included. A script that runs a million of them without a say, menu or other stop is
            // reported instead of hanging the host.
            if (steps > 1_000_000)
                throw new ScriptRuntimeException(Program.Code[State.Ip].Pos, "the script ran a million steps without showing anything; is there an endless loop?");
            RuntimeEvent? ev;
            try
            {
                ev = Step();
            }
            catch (JumpSignal jump)
            {
                // The error position is read from the instruction that raised the signal, before
                // Ip moves.
                var pos = Program.Code[State.Ip].Pos;
                if (jump.IsCall) State.CallStack.Add(Frame(State.Ip + 1));
                SetIp(LabelIp(jump.Label, pos));
                continue;
            }
            if (ev != null)
            {
                // Current changes only when a stop is reached, so answer methods always check
                // against the last stop the UI was given.
                Current = ev;
                return ev;
            }
        }
    }

    private double Num(Expr? e, double fallback, SourcePos pos)
    {
        // A missing expression gives the fallback without evaluating anything. A present one must
        // evaluate to a number.
        if (e == null) return fallback;
        var v = _eval.Eval(e, State, pos);
        if (!Values.TryNumber(v, out var n))
            throw new ScriptRuntimeException(pos, $"expected a number but got {Values.TypeName(v)}");
        return n;
    }

    /// <summary>Fill in [name] and [name!conversion]; [[ stands for a plain [.</summary>
    private string Interpolate(string text, SourcePos pos)
    {
        const string escaped = "\u0001";
        return Interp.Replace(text.Replace("[[", escaped), m =>
        {
            var name = m.Groups[1].Value;
            // Game variables are tried before defines. A dotted name is looked up whole here,
            // unlike InterpolateScreen, which walks into records. An unknown name is an error and
            // isn't left as text.
            if (State.Vars.TryGetValue(name, out var v) || _constants.TryGetValue(name, out v))
                return Values.Convert(Values.Display(v), m.Groups[2].Value);
            throw new ScriptRuntimeException(pos, $"unknown variable '{name}' in [{name}]");
        }).Replace(escaped, "[");
    }

    // ---- audio ----

    private AudioChannel Channel(string name, SourcePos pos) =>
        Program.Channels.TryGetValue(name, out var channel)
            ? channel
            : throw new ScriptRuntimeException(pos, $"unknown audio channel '{name}' (music, sound, voice, audio, or one the game registers)");

    public void Notify(string message) => _effects.Add(new NotifyEffect(message));

    /// <summary>
    /// The channel is added to or replaces the entry in the program's table. Channels made here are
    /// never multi, so a looping play on them is recorded in the scene.
    /// </summary>
    public void RegisterChannel(string name, string mixer = "sfx", bool loop = false) =>
        Program.Channels[name] = new AudioChannel(name, mixer, loop, false);

    public void SetChannelVolume(string channel, double volume, double delay = 0)
    {
        // Only a channel recorded as playing has its stored volume changed, but the host is sent
        // the effect either way.
        if (State.Scene.Channels.TryGetValue(channel, out var playing)) playing.Volume = volume;
        _effects.Add(new ChannelVolumeEffect(channel, volume, delay));
    }

    /// <summary>A bare name that isn't a variable is a file name, or the audio.* define of that name.</summary>
    private List<string> AudioFiles(Expr e, SourcePos pos)
    {
        // A bare name counts as a file only when no variable or define has that name. Example:
        // `play music theme` with a define audio.theme = "bgm/theme.ogg" plays that file, and
        // without the define it plays "theme".
        if (e is NameExpr n && !State.Vars.ContainsKey(n.Name) && !_constants.ContainsKey(n.Name))
            return new List<string> { _constants.TryGetValue("audio." + n.Name, out var file) ? Values.Display(file) : n.Name };
        var v = _eval.Eval(e, State, pos);
        // Any other value is evaluated: a list gives one file per item, and anything else gives
        // one file from its display text.
        return v is List<object> many
            ? many.Select(x => Values.Display(x)).ToList()
            : new List<string> { Values.Display(v) };
    }

    private void DoPlay(PlayStmt p, SourcePos pos)
    {
        var channel = Channel(p.Channel, pos);
        var files = AudioFiles(p.Files, pos);
        // A loop flag on the statement overrides the channel's default.
        var loop = p.Loop ?? channel.Loop;
        // With if_changed, nothing happens, not even the effect, when the recorded files for the
        // channel are the same files in the same order.
        if (p.IfChanged && State.Scene.Channels.TryGetValue(channel.Name, out var now) && now.Files.SequenceEqual(files))
            return;
        // Only looping plays on single-track channels are recorded in the scene. 'queue' adds to
        // the recorded file list, and a plain play replaces it with a copy of the files at the
        // given volume or 1.
        if (loop && !channel.Multi)
        {
            if (p.Queue && State.Scene.Channels.TryGetValue(channel.Name, out var playing))
                playing.Files.AddRange(files);
            else
                State.Scene.Channels[channel.Name] = new ChannelPlaying { Files = files.ToList(), Loop = true, Volume = p.Volume ?? 1 };
        }
        else if (!p.Queue)
            State.Scene.Channels.Remove(channel.Name);
        // Unless skipped above, the host receives the play, with volume 1 when none is given.
        _effects.Add(new PlayEffect(channel, files, p.FadeIn, p.FadeOut, loop, p.Volume ?? 1, p.Queue));
    }

    /// <summary>Start the voice queued for this line, or stop the last one unless it was sustained.</summary>
    private void VoiceForSay()
    {
        // A queued voice takes priority. With none queued, a voice still playing is stopped unless
        // the previous line asked to sustain it.
        if (_pendingVoice != null)
        {
            _effects.Add(new PlayEffect(Program.Channels["voice"], _pendingVoice, null, null, false, 1, false));
            _pendingVoice = null;
            _voicePlaying = true;
        }
        else if (_voicePlaying && !_voiceSustain)
        {
            _effects.Add(new StopEffect("voice", null));
            _voicePlaying = false;
        }
        // The sustain flag lasts one line and is cleared whether or not it was used.
        _voiceSustain = false;
    }

    // ---- say lines ----

    private static string LineText(SayInstr s) =>
        Translation.Lines(s.LineId) is { Count: > 0 } lines ? string.Join(" ", lines.Select(l => l.Text)) : s.Text;

    private SayEvent MakeSay(SayInstr s)
    {
        // Voice is handled first, for extend lines too, so a voice queued before an extend line
        // starts with it.
        VoiceForSay();
        string? who = null;
        string? color = null;
        // The extend path applies only when 'extend' is written as a character id rather than a
        // quoted name, and the game defines no character called extend.
        if (s.Speaker == "extend" && !s.SpeakerIsName && !Program.Characters.ContainsKey("extend"))
        {
            // 'extend' carries the last line on
            var last = State.Log.LastOrDefault();
            var before = last?.Text ?? "";
            var more = Interpolate(LineText(s), s.Pos);
            if (last != null) last.Text = before + more;
            else State.Log.Add(new LogEntry { Text = more });
            if (_lastNvl && State.Nvl.Count > 0)
                State.Nvl[^1].Text = before + more;
            // Seen is checked before the id is added, so the first showing of a line reports false
            // and later ones report true, across every run.
            var seenBefore = Persistent.SeenLines.Contains(s.LineId);
            Persistent.SeenLines.Add(s.LineId);
            // The event reuses the previous speaker id and the last entry's name and colour,
            // leaving _lastSpeaker and the side image as they were. ExtendFrom marks where the new
            // text starts: "Hello" extended by " there" gives "Hello there" with ExtendFrom 5.
            return new SayEvent(_lastSpeaker, last?.Speaker, last?.Color, before + more, s.LineId, seenBefore)
            {
                ExtendFrom = before.Length,
                Nvl = _lastNvl,
            };
        }

        // Only normal lines reset the extend target and the side image, so a line with no speaker
        // ends with no side image.
        _lastSpeaker = s.Speaker;
        State.SideImage = null;
        if (s.Speaker != null)
        {
            // A quoted name is shown as written after interpolation, with no colour and no side
            // image.
            if (s.SpeakerIsName)
                who = Interpolate(s.Speaker, s.Pos);
            else if (Program.Characters.TryGetValue(s.Speaker, out var character))
            {
                // The name expression is evaluated on every line, so it can follow game variables.
                // A null result shows the line without a name.
                var name = _eval.Eval(character.Name, State, character.Pos);
                who = name != null ? Interpolate(Values.Display(name), character.Pos) : null;
                color = character.Color;
                // Attributes on a say line only take effect for characters with an image tag.
                if (s.Attributes.Count > 0 && character.ImageTag != null)
                {
                    // attributes on a say line change the speaker's sprite and side image
                    var sprite = State.Scene.Sprites.FirstOrDefault(x => x.Tag == character.ImageTag);
                    // For layered images, the new attributes merge into the current set: the
                    // showing sprite's, else the last side attributes, else none. For plain
                    // images, the line's attributes are used as given.
                    var attrs = Program.Layered.TryGetValue(character.ImageTag, out var layered)
                        ? layered.Merge(sprite?.Attributes ?? State.SideAttributes.GetValueOrDefault(character.ImageTag) ?? new List<string>(),
                                        s.Attributes, ImageNames?.Invoke())
                        : s.Attributes.ToList();
                    if (sprite != null) sprite.Attributes = attrs;
                    // Side attributes are remembered even with no sprite on screen, so later lines
                    // keep the same expression on the side image.
                    State.SideAttributes[character.ImageTag] = attrs;
                }
                // Every character with an image tag gets a side-image lookup using the remembered
                // attributes. FindSideImage returns null when ImageNames is unset.
                if (character.ImageTag != null)
                    State.SideImage = FindSideImage(character.ImageTag,
                        State.SideAttributes.GetValueOrDefault(character.ImageTag) ?? new List<string>());
            }
            else
                throw new ScriptRuntimeException(s.Pos, $"unknown character '{s.Speaker}'");
        }

        var text = Interpolate(LineText(s), s.Pos);
        // what_* styling wraps text that has already been interpolated, so tags from these
        // properties aren't run through interpolation.
        if (s.Speaker != null && !s.SpeakerIsName && Program.Characters.TryGetValue(s.Speaker, out var speaker) && speaker.Props != null)
            text = ApplyWhatStyle(speaker, text);
        // A character line follows that character's Nvl flag, and a quoted-name line is never NVL.
        // A line with no speaker follows a character named narrator, if the game defines one.
        var nvl = s.Speaker != null
            ? !s.SpeakerIsName && Program.Characters.TryGetValue(s.Speaker, out var def) && def.Nvl
            : Program.Characters.TryGetValue("narrator", out var narrator) && narrator.Nvl;
        _lastNvl = nvl;
        if (nvl)
            State.Nvl.Add(new LogEntry { Speaker = who, Color = color, Text = text });
        var seen = Persistent.SeenLines.Contains(s.LineId);
        Persistent.SeenLines.Add(s.LineId);
        State.Log.Add(new LogEntry { Speaker = who, Color = color, Text = text });
        // Only the log is capped at MaxLog, dropping the oldest entry. The NVL list grows until
        // 'nvl clear'.
        if (State.Log.Count > GameState.MaxLog) State.Log.RemoveAt(0);
        return new SayEvent(s.Speaker, who, color, text, s.LineId, seen) { Nvl = nvl };
    }

    /// <summary>A character's what_* properties, turned into text tags around the line.</summary>
    private string ApplyWhatStyle(CharacterDef c, string text)
    {
        // Each property is evaluated now against the current state, and a missing key gives null.
        object? Prop(string key) => c.Props.TryGetValue(key, out var e) ? _eval.Eval(e, State, c.Pos) : null;

        // Prefix and suffix are added first, so they sit inside every tag. Example: prefix "“",
        // what_color "#fff" and what_bold true turn Hi into {b}{color=#fff}“Hi{/color}{/b}.
        // Italic, when set, wraps outermost.
        if (Prop("what_prefix") is { } prefix) text = Values.Display(prefix) + text;
        if (Prop("what_suffix") is { } suffix) text += Values.Display(suffix);
        // what_color counts only when it is a string, and what_size only when it reads as a
        // number.
        if (Prop("what_color") is string color) text = $"{{color={color}}}{text}{{/color}}";
        if (Prop("what_size") is { } size && Values.TryNumber(size, out var px))
            text = $"{{size={Values.Display(px)}}}{text}{{/size}}";
        if (Prop("what_font") is string font) text = $"{{font={font}}}{text}{{/font}}";
        if (Values.Truthy(Prop("what_bold"))) text = "{b}" + text + "{/b}";
        if (Values.Truthy(Prop("what_italic"))) text = "{i}" + text + "{/i}";
        return text;
    }

    /// <summary>
    /// The "side tag ..." image whose attributes all appear in attrs; the one
    /// matching the most of them wins.
    /// </summary>
    private string? FindSideImage(string tag, List<string> attrs)
    {
        if (ImageNames == null) return null;
        string? best = null;
        var bestCount = -1;
        // Image names are compared lower-cased with runs of spaces collapsed, so "Side  Eileen
        // Happy" matches the tag eileen.
        var prefix = "side " + tag.ToLowerInvariant();
        foreach (var image in ImageNames.Invoke())
        {
            var name = string.Join(' ', image.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (name != prefix && !name.StartsWith(prefix + " ")) continue;
            // The words after the prefix are the attributes the image needs. A bare "side tag"
            // needs none and fits any line.
            var wanted = name.Length > prefix.Length ? name[(prefix.Length + 1)..].Split(' ') : Array.Empty<string>();
            // Every needed attribute must be present, and the image needing the most wins, with
            // ties kept by the first found. Example: attrs [happy] against "side eileen", "side
            // eileen happy" and "side eileen happy blush" picks "side eileen happy", because blush
            // is missing.
            if (wanted.All(a => attrs.Contains(a, StringComparer.OrdinalIgnoreCase)) && wanted.Length > bestCount)
            {
                // The name is returned as the host gave it, not in its normalised form.
                best = image;
                bestCount = wanted.Length;
            }
        }
        return best;
    }

    // ---- shops ----

    private void BuyItem(ItemDef item, double price)
    {
        // A money variable that isn't a number counts as 0. Nothing here checks the balance:
        // ShopBuy and the buy instruction check affordability before calling.
        var money = Values.TryNumber(State.Vars.GetValueOrDefault("money"), out var m) ? m : 0;
        State.Vars["money"] = money - price;
        // A new item starts from a count of 0, and each call adds exactly one.
        State.Inventory[item.Id] = State.Inventory.GetValueOrDefault(item.Id) + 1;
        State.Bought.Add(item.Id);
    }

    private ShopEvent MakeShopEvent(ShopDef shop)
    {
        var money = Values.TryNumber(State.Vars.GetValueOrDefault("money"), out var m) ? m : 0;
        // Items are listed in the shop's own order. Each is marked affordable when money covers
        // its price and carries how many the player owns.
        var items = shop.Items
            .Select(id => Database.Items[id])
            .Select(i => new ShopItemView(i, money >= i.Price, State.Inventory.GetValueOrDefault(i.Id)))
            .ToList();
        return new ShopEvent(shop, items, money);
    }

    // ---- scene, sprites, transforms ----

    private void AddTransition(Expr? e, SourcePos pos)
    {
        // A missing 'with' clause adds nothing.
        if (e == null) return;
        var t = EvalTransition(e, pos);
        if (t != null) _effects.Add(new TransitionEffect(t));
    }

    public TransitionSpec? EvalTransition(Expr e, SourcePos pos)
    {
        // The bare name none means no transition and isn't evaluated, so no define called none is
        // needed. A null value is treated the same way.
        if (e is NameExpr { Name: "none" }) return null;
        var v = _eval.Eval(e, State, pos);
        return v switch
        {
            null => null,
            TransitionSpec t => t,
            _ => throw new ScriptRuntimeException(pos, $"'with' needs a transition (dissolve, fade, Dissolve(1.0)...) but got {Values.TypeName(v)}"),
        };
    }

    /// <summary>
    /// Call arguments are evaluated once, when the show runs, so the transform keeps those values
    /// even if the variables change later. Anything other than a name or a call is an error.
    /// </summary>
    private TransformRef MakeRef(Expr e, SourcePos pos) => e switch
    {
        NameExpr n => new TransformRef { Name = n.Name },
        CallExpr c => new TransformRef
        {
            Name = c.Function,
            Args = c.Args.Select(a => _eval.Eval(a, State, pos)).ToList(),
            Named = c.Named.ToDictionary(kv => kv.Key, kv => _eval.Eval(kv.Value, State, pos)),
        },
        _ => throw new ScriptRuntimeException(pos, "after 'at', use a transform name like left or bounce(0.5)"),
    };

    /// <summary>
    /// Finds the sprite by display tag and layer, or makes a new one, then updates its image
    /// source, attributes, transforms, zorder and place in the stacking order.
    /// </summary>
    private void DoShow(ShowStmt s, SourcePos pos)
    {
        var layer = s.Layer ?? "master";
        var tag = s.DisplayTag;
        var sprites = State.Scene.Sprites;
        var sprite = sprites.FirstOrDefault(x => x.Tag == tag && x.Layer == layer);
        var isNew = sprite == null;
        sprite ??= new SpriteState { Tag = tag, Layer = layer };
        if (s.Expression != null)
        {
            // a file name is kept as it is; anything else is evaluated again when drawn
            var v = _eval.Eval(s.Expression, State, pos);
            sprite.ExpressionFile = v as string;
            sprite.ExpressionKey = v is string ? null : Compiler.InlineKey(pos);
            sprite.ImageTag = null;
            sprite.Attributes = new List<string>();
        }
        else
        {
            sprite.ExpressionFile = null;
            sprite.ExpressionKey = null;
            // ImageTag is set only when 'as' renames the sprite, and records which image tag it
            // draws.
            sprite.ImageTag = s.As != null ? s.Tag : null;
            // For layered images, the new attributes merge into the old ones, which are empty for
            // a new sprite. For plain images, attributes are replaced when given, and removal
            // attributes starting with '-' are dropped.
            if (Program.Layered.TryGetValue(s.Tag, out var layered))
                sprite.Attributes = layered.Merge(isNew ? new List<string>() : sprite.Attributes, s.Attributes, ImageNames?.Invoke());
            else if (s.Attributes.Count > 0 || isNew || sprite.ImageTag != null)
                sprite.Attributes = s.Attributes.Where(a => !a.StartsWith('-')).ToList();
            // Attributes given on a show also become the side-image attributes for that tag.
            if (s.Attributes.Count > 0)
                State.SideAttributes[s.Tag] = sprite.Attributes.ToList();
        }
        // Transforms are reset only for a new sprite or when 'at' or an inline block is given. A
        // plain re-show keeps the running transform and its timing.
        if (isNew || s.At.Count > 0 || s.Atl != null)
        {
            var refs = s.At.Select(a => MakeRef(a, pos)).ToList();
            if (s.Atl != null)
                refs.Add(new TransformRef { Name = Compiler.InlineKey(pos) });
            // With only an inline block on an existing sprite, its old transforms stay in front of
            // the new block, except those whose names start with '@'.
            if (!isNew && s.At.Count == 0)
                refs.InsertRange(0, sprite.Transforms.Where(t => !t.Name.StartsWith('@')));
            sprite.Transforms = refs;
            // A new stamp restarts transform timing, and Event tells the transform whether this is
            // a first show or a replace.
            sprite.Stamp = State.NextStamp++;
            sprite.Event = isNew ? "show" : "replace";
        }
        if (s.Zorder != null)
            sprite.Zorder = Num(s.Zorder, 0, pos);
        // A new sprite goes on top unless 'behind' names a sprite on the same layer, in which case
        // it goes just below the lowest such sprite. An existing sprite moves only when 'behind'
        // is given. Example: [bg, a, b] with 'show c behind b' gives [bg, a, c, b].
        if (isNew || s.Behind.Count > 0)
        {
            sprites.Remove(sprite);
            var at = sprites.Count;
            foreach (var behind in s.Behind)
            {
                var i = sprites.FindIndex(x => x.Tag == behind && x.Layer == layer);
                if (i >= 0) at = Math.Min(at, i);
            }
            sprites.Insert(at, sprite);
        }
    }

    /// <summary>A layer's sprites back to front: by zorder, then in the order they stand in the scene.</summary>
    public IEnumerable<SpriteState> SpritesInOrder(string layer = "master") =>
        State.Scene.Sprites
            .Where(s => s.Layer == layer)
            .Select((s, i) => (s, i))
            .OrderBy(x => x.s.Zorder)
            .ThenBy(x => x.i)
            .Select(x => x.s);

    /// <summary>
    /// The source is checked in this order: a file from an expression, the stored show expression
    /// evaluated now, then the sprite's image name.
    /// </summary>
    public ImageValue ResolveSprite(SpriteState s)
    {
        if (s.ExpressionFile != null) return new ImageFile(s.ExpressionFile);
        if (s.ExpressionKey != null && _showExpressions.TryGetValue(s.ExpressionKey, out var e))
            return Displayables.ToImage(_eval.Eval(e, State, new SourcePos(s.ExpressionKey, 0)));
        return ResolveName(s.Image);
    }

    /// <summary>
    /// A name whose first word is a layered image is composed from the remaining words. Otherwise
    /// the exact image is used, then one with the same tag and attributes in any order, else a bare
    /// reference to the name.
    /// </summary>
    public ImageValue ResolveName(string name)
    {
        var space = name.IndexOf(' ');
        if (Program.Layered.TryGetValue(space < 0 ? name : name[..space], out var layered))
            return ResolveLayered(layered, space >= 0
                ? name[(space + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()
                : new List<string>());
        if (!Program.Images.TryGetValue(name, out var image))
        {
            // the same attributes in another order name the same image
            var want = name.Split(' ');
            image = Program.Images.Values.FirstOrDefault(d =>
            {
                var have = d.Name.Split(' ');
                // Example: asking for "eileen happy blush" finds "eileen blush happy". The tag and
                // word count must match, and the first such image in the table wins.
                return have[0] == want[0] && have.Length == want.Length
                    && have.Skip(1).OrderBy(x => x).SequenceEqual(want.Skip(1).OrderBy(x => x));
            });
        }
        if (image == null) return new ImageRef(name);
        // An image defined with ATL comes back as a reference to its transform, named "@image:"
        // plus the image name, for ComputeAtlImage to run.
        if (image.Atl != null) return new ImageAtl("@image:" + image.Name);
        var v = Displayables.ToImage(_eval.Eval(image.Value, State, image.Pos));
        return v is ImageRef r && r.Name == name ? new ImageRef(name) : v;
    }

    public ImageValue ResolveLayered(LayeredImageDef li, List<string> attrs)
    {
        // Image names are fetched once per composition, for group lookups and auto layers. A null
        // list leaves auto layers without matches.
        var names = ImageNames?.Invoke().ToList();
        var chosen = attrs.Where(a => !a.StartsWith('-')).ToList();
        // default attributes fill in for groups nothing was chosen from
        foreach (var l in li.Layers)
            if (l.Kind == "attribute" && l.Default && !chosen.Contains(l.Attr)
                && (l.Group == null || !chosen.Any(c => li.GroupOf(c, names) == l.Group)))
                chosen.Add(l.Attr);

        var parts = new List<(double, double, ImageValue)>();

        void Add(object? v, LayerDef? layer = null)
        {
            if (v == null) return;
            var img = Displayables.ToImage(v);
            // A layer's own 'at' wins over its group's 'at'. Either one is posed once by LayerPose
            // into a still transform.
            var at = layer?.At is { Count: > 0 } own
                ? own
                : layer?.Group != null && li.Groups.TryGetValue(layer.Group, out var group) ? group.At : null;
            if (at != null && at.Count > 0)
                img = new ImageTransformed(img, LayerPose(at, layer!.Pos));
            // Every part is placed at 0,0, so the layers stack in declaration order.
            parts.Add((0, 0, img));
        }

        // if_all needs every listed attribute, if_any needs at least one, and if_not needs none of
        // them. An empty list places no constraint.
        bool Matches(LayerDef layer) =>
            (layer.IfAll.Count == 0 || layer.IfAll.All(a => chosen.Contains(a)))
            && (layer.IfAny.Count == 0 || layer.IfAny.Any(a => chosen.Contains(a)))
            && !layer.IfNot.Any(a => chosen.Contains(a));

        foreach (var l in li.Layers)
        {
            switch (l.Kind)
            {
                case "always":
                    Add(_eval.Eval(l.Image, State, l.Pos), l);
                    break;
                case "attribute":
                    if (chosen.Contains(l.Attr) && Matches(l))
                        Add(l.Image != null ? _eval.Eval(l.Image, State, l.Pos) : li.AutoName(l.Group, l.Attr, l.Variant), l);
                    break;
                case "auto":
                    // chosen attributes no layer declares are looked up among the image names
                    foreach (var attr in chosen)
                        if (!li.Layers.Any(x => x.Kind == "attribute" && x.Attr == attr) && names != null
                            && names.FirstOrDefault(n => n.Equals(li.AutoName(l.Group, attr, null), StringComparison.OrdinalIgnoreCase)) is { } file)
                            Add(file, l);
                    break;
                case "if":
                    // Branches are tried in order, and only the first true one, or an else branch
                    // with a null condition, adds its image. These images take no 'at'.
                    foreach (var (cond, image) in l.Branches)
                    {
                        if (cond == null || Values.Truthy(_eval.Eval(cond, State, l.Pos)))
                        {
                            if (image != null) Add(_eval.Eval(image, State, l.Pos));
                            break;
                        }
                    }
                    break;
            }
        }
        return new ImageComposite(0, 0, parts);
    }

    /// <summary>A layer's 'at' transforms, run far past their end and kept as one still Transform.</summary>
    private TransformValue LayerPose(IReadOnlyList<Expr> at, SourcePos pos)
    {
        // Starts from top-left defaults and applies each 'at' in turn to the same properties.
        // Transform(...) values are applied directly, and anything else is run to t=10000 so its
        // animation has finished.
        var p = TransformProps.TopLeft();
        foreach (var e in at)
        {
            if (e is CallExpr { Function: "Transform" } && _eval.Eval(e, State, pos) is TransformValue tv)
            {
                _transforms.Apply(tv, p);
                continue;
            }
            p = _transforms.Compute(new[] { MakeRef(e, pos) }, 10000, State, "show", 0, p).Item1;
        }
        // Only offsets, zooms, alpha and rotation carry into the still transform; positions and
        // anchors computed above are left out.
        return new TransformValue(new Dictionary<string, object>
        {
            ["xoffset"] = p.XOffset,
            ["yoffset"] = p.YOffset,
            ["zoom"] = p.Zoom,
            ["xzoom"] = p.XZoom,
            ["yzoom"] = p.YZoom,
            ["alpha"] = p.Alpha,
            ["rotate"] = p.Rotate,
        });
    }

    /// <summary>
    /// The sprite's stamp and its recorded event, or the one passed in, go to the runner, with no
    /// base properties.
    /// </summary>
    public (TransformProps Props, bool Done) ComputeTransform(SpriteState s, double t, string? evt = null) =>
        _transforms.Compute(s.Transforms, t, State, evt ?? s.Event, s.Stamp, null);

    /// <summary>
    /// ATL images run as a 'show' from stamp 0 on top-left defaults.
    /// </summary>
    public TransformProps ComputeAtlImage(ImageAtl img, double t) =>
        _transforms.Compute(new[] { new TransformRef { Name = img.TransformName } }, t, State, "show", 0, TransformProps.TopLeft()).Item1;

    /// <summary>
    /// Only transforms found by name in Program.Transforms are searched, and an 'on hide' counts at
    /// any nesting depth.
    /// </summary>
    public bool HasHideHandler(SpriteState s) =>
        s.Transforms.Any(r => Program.Transforms.TryGetValue(r.Name, out var def) && HasOn(def.Block, "hide"));

    /// <summary>
    /// The recursion follows only nested 'on' blocks.
    /// </summary>
    private static bool HasOn(AtlBlock b, string evt) =>
        b.Stmts.Any(st => st is AtlOn on && (on.Events.Contains(evt) || HasOn(on.Block, evt)));

    public void ApplyTransformValue(TransformValue tv, TransformProps p) => _transforms.Apply(tv, p);

    // ---- instructions ----

    /// <summary>
    /// Run an instruction that never stops the game (scene, show, play, $...).
    /// False when it's one for Step().
    /// </summary>
    private bool ExecSimple(Instr instr, SourcePos pos)
    {
        switch (instr)
        {
            // Each sprite on the scene's layer gets a HideEffect before it is removed, and other
            // layers stay. Then the optional show and the transition run.
            case SceneInstr scene:
            {
                var layer = scene.S.Layer ?? "master";
                foreach (var s in State.Scene.Sprites.Where(x => x.Layer == layer).ToList())
                    _effects.Add(new HideEffect(s));
                State.Scene.Sprites.RemoveAll(x => x.Layer == layer);
                if (scene.S.Show != null)
                    DoShow(scene.S.Show, scene.Pos);
                AddTransition(scene.S.Transition, pos);
                return true;
            }
            case ShowInstr show:
                DoShow(show.S, show.Pos);
                AddTransition(show.S.Transition, pos);
                return true;
            case HideInstr hide:
            {
                var layer = hide.S.Layer ?? "master";
                foreach (var s in State.Scene.Sprites.Where(x => x.Tag == hide.S.Tag && x.Layer == layer).ToList())
                    _effects.Add(new HideEffect(s));
                State.Scene.Sprites.RemoveAll(x => x.Tag == hide.S.Tag && x.Layer == layer);
                AddTransition(hide.S.Transition, pos);
                return true;
            }
            case WithInstr withInstr:
                AddTransition(withInstr.Transition, pos);
                return true;
            case PlayInstr play:
                DoPlay(play.S, pos);
                return true;
            case VoiceInstr voice:
                // 'voice sustain' only marks the current voice to keep playing. Any other voice
                // statement queues files for the next say line.
                if (voice.S.Sustain) _voiceSustain = true;
                else _pendingVoice = AudioFiles(voice.S.File, pos);
                return true;
            case StopInstr stop:
                // Channel is called only to reject an unknown channel name. Then the recorded
                // track is dropped and the host is told to stop, with the optional fadeout.
                Channel(stop.Channel, pos);
                State.Scene.Channels.Remove(stop.Channel);
                _effects.Add(new StopEffect(stop.Channel, stop.FadeOut));
                return true;
            case ExprInstr expr:
                // The value is discarded. A JumpSignal thrown from it is handled by Run.
                _eval.Eval(expr.Expr, State, pos);
                return true;
            // 'call screen' isn't matched here, so it falls through to Step, which waits on it.
            case ScreenCmdInstr { S.Command: "show" or "hide" } screen:
                ScreenCommand(screen.S);
                return true;
            case GiveInstr give:
            {
                if (!Database.Items.ContainsKey(give.Item))
                    throw new ScriptRuntimeException(pos, $"unknown item '{give.Item}'");
                // The count rounds to the nearest integer with ties to even, so 2.5 gives 2, and a
                // missing count gives 1.
                var count = (int)Math.Round(Num(give.Count, 1, pos));
                var ctx = new PluginContext(State, Database);
                if (give.Take) ctx.TakeItem(give.Item, count);
                else ctx.GiveItem(give.Item, count);
                return true;
            }
            case BuyInstr buy:
            {
                if (!Database.Items.TryGetValue(buy.Item, out var item))
                    throw new ScriptRuntimeException(pos, $"unknown item '{buy.Item}'");
                // The price defaults to the item's own price. Unlike ShopBuy, not having the money
                // is a script error rather than a false result.
                var price = Num(buy.Price, item.Price, pos);
                var money = Values.TryNumber(State.Vars.GetValueOrDefault("money"), out var m) ? m : 0;
                if (money < price)
                    throw new ScriptRuntimeException(pos, $"can't buy {buy.Item}: it costs {Values.Display(price)} but money is {Values.Display(money)} (check with `if money >= ...` first)");
                BuyItem(item, price);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>Run script lines from code; only the kinds that never stop the game.</summary>
    public void Do(string lines)
    {
        // Each statement runs as soon as it is converted. The game doesn't advance and Run isn't
        // called, so queued effects wait for TakeEffects.
        var pos = new SourcePos("<code>", 0);
        List<Stmt> stmts;
        try
        {
            stmts = new Parser("<code>", lines, Registry.Commands.Keys.ToHashSet()).ParseFile();
        }
        catch (ScriptException e)
        {
            // A parse error is rethrown as a runtime error at "<code>", so callers deal with one
            // exception type.
            throw new ScriptRuntimeException(pos, e.Message);
        }
        foreach (var st in stmts)
        {
            Instr? instr = st switch
            {
                SceneStmt s => new SceneInstr(s, s.Pos),
                ShowStmt s => new ShowInstr(s, s.Pos),
                HideStmt s => new HideInstr(s, s.Pos),
                WithStmt s => new WithInstr(s.Transition, s.Pos),
                PlayStmt s => new PlayInstr(s),
                StopStmt s => new StopInstr(s.Channel, s.FadeOut, s.Pos),
                VoiceStmt s => new VoiceInstr(s),
                ExprStmt s => new ExprInstr(s.Expr, s.Pos),
                ScreenCmdStmt s => new ScreenCmdInstr(s),
                GiveStmt s => new GiveInstr(s.Item, s.Count, false, s.Pos),
                TakeStmt s => new GiveInstr(s.Item, s.Count, true, s.Pos),
                BuyStmt s => new BuyInstr(s.Item, s.Price, s.Pos),
                _ => null,
            };
            // Statements run one by one, so those before a rejected or failing one have already
            // taken effect. 'call screen' converts to ScreenCmdInstr, but ExecSimple rejects it
            // here.
            if (instr == null || !ExecSimple(instr, st.Pos))
                throw new ScriptRuntimeException(st.Pos, "Game.Do only runs scene, show, hide, with, play, queue, stop, voice, give, take, buy and $ lines");
        }
    }

    /// <summary>Run one instruction. Returns what the UI should show when it stops, or null to go on.</summary>
    private RuntimeEvent? Step()
    {
        // Simple instructions run and advance at once. Every other kind either moves Ip itself or
        // returns a stop without advancing, so the answer method finds that instruction under Ip.
        var instr = Program.Code[State.Ip];
        var pos = instr.Pos;
        if (ExecSimple(instr, pos))
        {
            Advance();
            return null;
        }

        string? InputOption(InputInstr input, string key) =>
            input.Named.TryGetValue(key, out var e) && _eval.Eval(e, State, pos) is { } v ? Values.Display(v) : null;

        switch (instr)
        {
            case SayInstr say:
                // The snapshot is taken before MakeSay, so rollback and saves hold the state from
                // before the line logged itself or changed voice and side image.
                Snapshot();
                return MakeSay(say);
            case MenuInstr menu:
            {
                Snapshot();
                // A menu prompt is built as a full say line, so it is logged, voiced and marked
                // seen like any other.
                var prompt = menu.Prompt == null ? null : MakeSay(menu.Prompt);
                var choices = new List<ChoiceView>();
                for (int i = 0; i < menu.Options.Count; i++)
                {
                    var option = menu.Options[i];
                    if (option.Condition == null || Values.Truthy(_eval.Eval(option.Condition, State, pos)))
                        choices.Add(new ChoiceView(i, Interpolate(Translation.Str(option.Text), pos)));
                }
                if (choices.Count == 0)
                    throw new ScriptRuntimeException(pos, "every choice in this menu is hidden by its condition");
                return new MenuEvent(prompt, choices);
            }
            case WindowInstr window:
                // 'nvl clear' empties the NVL page, and window show and hide set the flag. Any
                // form may still carry a transition.
                if (window.Kind == "nvl" && window.Op == "clear") State.Nvl.Clear();
                else if (window.Kind == "window") State.WindowShown = window.Op == "show";
                AddTransition(window.Transition, pos);
                Advance();
                return null;
            case InputInstr input:
            {
                Snapshot();
                // The prompt is the first positional argument, else prompt=, else empty. length is
                // cast to int, so 10.9 gives 10.
                var prompt = input.Args.Count > 0
                    ? Values.Display(_eval.Eval(input.Args[0], State, pos))
                    : InputOption(input, "prompt") ?? "";
                int? length = input.Named.TryGetValue("length", out var len) ? (int)Num(len, 0, pos) : null;
                return new InputEvent(prompt, InputOption(input, "default") ?? "", length,
                    InputOption(input, "allow"), InputOption(input, "exclude"), InputOption(input, "mask"));
            }
            case PauseInstr pause:
                Snapshot();
                // No seconds means a pause that waits for the player. Otherwise the evaluated
                // number of seconds is used.
                return new PauseEvent(pause.Seconds == null ? (double?)null : Num(pause.Seconds, 0, pos));
            case JumpInstr jump:
                SetIp(LabelIp(jump.Target, pos));
                return null;
            case CallInstr call:
                // A call returns to the instruction after itself.
                State.CallStack.Add(Frame(State.Ip + 1));
                SetIp(LabelIp(call.Target, pos));
                return null;
            case ReturnInstr:
            {
                // A return with nothing on the call stack moves to the program's final instruction
                // rather than throwing.
                if (State.CallStack.Count == 0)
                {
                    SetIp(Program.Code.Count - 1);
                    return null;
                }
                var frame = State.CallStack[^1];
                State.CallStack.RemoveAt(State.CallStack.Count - 1);
                SetIp(frame.ReturnIp);
                return null;
            }
            case GotoInstr jumpTo:
                // Goto and JumpIfFalse carry instruction indexes from the compiler, so there is no
                // label lookup or OnLabel callback.
                SetIp(jumpTo.Target);
                return null;
            case JumpIfFalseInstr branch:
                // A true condition falls through to the next instruction, and a false one jumps to
                // Target.
                if (Values.Truthy(_eval.Eval(branch.Condition, State, pos))) Advance();
                else SetIp(branch.Target);
                return null;
            case AssignInstr assign:
            {
                var v = _eval.Eval(assign.Value, State, pos);
                // An augmented assignment applies the operator's first character to the old value.
                // Example: with money = 20, 'money -= 5' calls Binary("-", 20, 5) and stores 15.
                // The variable must already exist.
                if (assign.Op != "=")
                {
                    if (!State.Vars.TryGetValue(assign.Variable, out var old))
                        throw new ScriptRuntimeException(pos, $"unknown variable '{assign.Variable}'");
                    v = Evaluator.Binary(assign.Op.Substring(0, 1), old, v, pos);
                }
                State.Vars[assign.Variable] = v;
                Advance();
                return null;
            }
            case ShopInstr shopInstr:
            {
                // The shop is checked before the snapshot, so an unknown shop throws without
                // leaving a snapshot behind.
                if (!Database.Shops.TryGetValue(shopInstr.Shop, out var shop))
                    throw new ScriptRuntimeException(pos, $"unknown shop '{shopInstr.Shop}'");
                Snapshot();
                return MakeShopEvent(shop);
            }
            case MapInstr mapInstr:
            {
                if (!Database.Maps.TryGetValue(mapInstr.Map, out var map))
                    throw new ScriptRuntimeException(pos, $"unknown map '{mapInstr.Map}'");
                Snapshot();
                // the goal is always open; other areas when their condition holds
                var areas = map.Areas.Values
                    .Select(a => new AreaView(a.Id, a.Name ?? a.Id, a.Label, a.Mask,
                        a.When == null || Values.Truthy(_eval.Eval(a.When, State, pos)) || a.Id == mapInstr.Goal,
                        a.Id == mapInstr.Goal))
                    .ToList();
                return new MapEvent(map, areas);
            }
            case HotspotInstr hotspot:
                Snapshot();
                return new HotspotEvent(hotspot.Id, hotspot.HoverText);
            case InventoryInstr:
            {
                Snapshot();
                // Inventory ids the database doesn't know are skipped, and money reads as 0 when
                // it isn't a number.
                var entries = State.Inventory
                    .Where(kv => Database.Items.ContainsKey(kv.Key))
                    .Select(kv => new InventoryEntry(Database.Items[kv.Key], kv.Value))
                    .ToList();
                return new InventoryEvent(entries, Values.TryNumber(State.Vars.GetValueOrDefault("money"), out var m) ? m : 0);
            }
            case PluginInstr plugin:
            {
                if (!Registry.Commands.TryGetValue(plugin.Command, out var command))
                    throw new ScriptRuntimeException(pos, $"unknown statement '{plugin.Command}'");
                // Arguments are evaluated before the handler runs. The handler's own exceptions
                // are rewrapped with the command name, while script errors pass through unchanged.
                var args = plugin.Args.Select(x => _eval.Eval(x, State, pos)).ToList();
                try
                {
                    command.Handler.Invoke(new PluginContext(State, Database), args);
                }
                catch (ScriptRuntimeException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new ScriptRuntimeException(pos, $"{plugin.Command}: {e.Message}");
                }
                Advance();
                return null;
            }
            case ScreenCmdInstr { S.Command: "call" } screen:
                // The screen is shown as called without advancing. The Return or Hide action that
                // closes it advances past this instruction.
                Snapshot();
                ScreenCommand(screen.S, true);
                return new ScreenEvent(screen.S.Name);
            case EndInstr:
                // The ending is neither snapshotted nor advanced past.
                return new EndEvent();
            default:
                throw new ScriptRuntimeException(pos, $"can't run {instr.GetType().Name}");
        }
    }

    // ---- screens ----

    private void ScreenCommand(ScreenCmdStmt s, bool called = false)
    {
        var pos = s.Pos;
        // The transition is evaluated for both show and hide. Hide needs no arguments.
        var trans = s.Transition == null ? null : EvalTransition(s.Transition, pos);
        if (s.Command == "hide")
        {
            HideScreen(s.Name, trans, pos);
            return;
        }
        // Arguments are evaluated once, when the command runs, and kept in the screen's state.
        var args = s.Args.Select(a => _eval.Eval(a, State, pos)).ToList();
        var named = s.Named.ToDictionary(kv => kv.Key, kv => _eval.Eval(kv.Value, State, pos));
        ShowScreen(s.Name, args, named, trans, called, pos);
    }

    /// <summary>
    /// Show a screen, replacing any with the same tag. Named arguments starting
    /// with '_' (_layer, _zorder, _tag) place the screen instead of reaching it.
    /// </summary>
    public ScreenState ShowScreen(string name, List<object?> args, Dictionary<string, object?> named,
                                  TransitionSpec? trans = null, bool called = false, SourcePos? at = null)
    {
        // BindParams runs here as well as at build time, so a missing or surplus argument fails
        // when the screen is shown.
        var pos = at ?? new SourcePos("<screen>", 0);
        if (!Program.Screens.TryGetValue(name, out var def))
            throw new ScriptRuntimeException(pos, $"there is no screen '{name}'");
        var st = new ScreenState { Name = name, Args = args, Called = called, Stamp = State.NextStamp++ };
        foreach (var (k, v) in named)
        {
            // _layer, _zorder and _tag place the screen. A _zorder that isn't a number is ignored,
            // as are other underscore names.
            if (k == "_layer") st.Layer = Values.Display(v);
            else if (k == "_zorder" && Values.TryNumber(v, out var z)) st.Zorder = z;
            else if (k == "_tag") st.Tag = Values.Display(v);
            else if (!k.StartsWith('_')) st.Named[k] = v;
        }
        // The locals let the screen's own tag, zorder and layer properties read its parameters.
        var locals = BindParams(def, st, pos);
        foreach (var (prop, e) in def.Props)
        {
            // Caller placement wins: the screen's tag applies only when _tag gave none, and zorder
            // and layer only when _zorder and _layer weren't passed. Tag and layer are read with
            // EvalName, so a bare word names itself.
            if (prop == "tag" && st.Tag == "")
                st.Tag = Values.Display(EvalName(e, locals, pos));
            else if (prop == "zorder" && !named.ContainsKey("_zorder") && Values.TryNumber(_eval.Eval(e, State, pos, locals), out var z))
                st.Zorder = z;
            else if (prop == "layer" && !named.ContainsKey("_layer"))
                st.Layer = Values.Display(EvalName(e, locals, pos));
        }
        if (st.Tag == "") st.Tag = name;
        // Showing removes every screen with the same tag, which defaults to the screen's name. No
        // hide effect is queued for a screen replaced this way.
        foreach (var old in State.Screens.Where(x => x.Tag == st.Tag).ToList())
            State.Screens.Remove(old);
        State.Screens.Add(st);
        // A show effect is queued only when a transition is given, and it carries that
        // transition's duration.
        if (trans != null)
            _effects.Add(new ScreenShowEffect(st, true, trans.Duration));
        return st;
    }

    public bool HideScreen(string nameOrTag, TransitionSpec? trans = null, SourcePos? at = null)
    {
        // Screens are matched by tag or by name, and every match is removed.
        var gone = State.Screens.Where(x => x.Tag == nameOrTag || x.Name == nameOrTag).ToList();
        foreach (var s in gone)
        {
            State.Screens.Remove(s);
            if (trans != null)
                _effects.Add(new ScreenShowEffect(s, false, trans.Duration));
        }
        return gone.Count > 0;
    }

    public bool IsScreenShowing(string nameOrTag) =>
        State.Screens.Any(x => x.Tag == nameOrTag || x.Name == nameOrTag);

    /// <summary>
    /// Before any game has started, give screens a state to read: the plugin
    /// variables and the game's defaults. A default that fails is skipped.
    /// </summary>
    public void PrepareIdle()
    {
        // Nothing happens once a stop has been reached, so a game in progress isn't replaced.
        // Unlike Start, it doesn't set quick_menu.
        if (Current != null) return;
        State = new GameState();
        State.Vars["money"] = 0.0;
        State.Vars["_return"] = null;
        foreach (var (k, v) in Registry.Variables) State.Vars[k] = v;
        foreach (var d in Program.Defaults)
        {
            // Only script errors are swallowed, and later defaults still run.
            try
            {
                State.Vars[d.Name] = _eval.Eval(d.Value, State, d.Pos);
            }
            catch (ScriptRuntimeException)
            {
            }
        }
    }

    /// <summary>Run a button's action. Returns the new stop when the action moved the game.</summary>
    public RuntimeEvent? RunAction(object? action)
    {
        Game.Bind(this);
        try
        {
            return DoAction(action);
        }
        catch (JumpSignal jump)
        {
            // A jump out of a button closes every called screen first.
            LeaveInteraction();
            // ResumeIp sends say lines, pauses, called screens and hotspots to the next
            // instruction. A menu, input, map, shop or inventory resumes on its own instruction,
            // so it is shown again after the call returns.
            if (jump.IsCall) State.CallStack.Add(Frame(ResumeIp()));
            SetIp(LabelIp(jump.Label, new SourcePos("<action>", 0)));
            return Run();
        }
    }

    /// <summary>Where a call from a button comes back to: past the stop that's showing, if it waits for the player.</summary>
    private int ResumeIp() =>
        Current is SayEvent or PauseEvent or ScreenEvent or HotspotEvent ? State.Ip + 1 : State.Ip;

    /// <summary>
    /// Removes every called screen, not just the newest.
    /// </summary>
    private void LeaveInteraction() => State.Screens.RemoveAll(s => s.Called);

    private RuntimeEvent? DoAction(object? action)
    {
        // Lists run in order and stop at the first action that moves the game. Example:
        // [SetVariable("x", 1), Jump("end"), Notify("hi")] sets x and jumps, and the notification
        // never runs.
        var pos = new SourcePos("<action>", 0);
        switch (action)
        {
            case null:
                return null;
            case List<object> list:
                foreach (var item in list)
                {
                    var ev = DoAction(item);
                    if (ev != null) return ev;
                }
                return null;
            case FunctionRef function:
                // A bare function reference is called with no arguments, and its result is
                // ignored.
                CallFunction(function.Name, new List<object?>(), new Dictionary<string, object?>(), pos);
                return null;
            case ScreenAction screenAction:
                return DoScreenAction(screenAction, pos);
            default:
                throw new ScriptRuntimeException(pos, $"{Values.Display(action)} isn't an action (try Jump(\"label\"), Show(\"screen\"), SetVariable(\"x\", 1), ...)");
        }
    }

    /// <summary>
    /// A drag's callback. A function's result other than null or false returns
    /// it from the called screen; anything else runs as an action.
    /// </summary>
    public RuntimeEvent? RunDragCallback(object? callback, List<object?> args)
    {
        if (callback == null) return null;
        // A name or function reference is called with the drag's arguments. Any other callback
        // runs as an ordinary action.
        if (callback is FunctionRef or string)
        {
            Game.Bind(this);
            var name = callback is FunctionRef f ? f.Name : (string)callback;
            object? result;
            try
            {
                result = CallFunction(name, args, new Dictionary<string, object?>(), new SourcePos("<drag>", 0));
            }
            catch (JumpSignal jump)
            {
                // A jump signal from the callback is turned into a Jump action and run through
                // RunAction.
                return RunAction(new ScreenAction("Jump", new List<object?> { jump.Label }, new Dictionary<string, object?>()));
            }
            // A null or false result, or a game that isn't waiting on a called screen, leaves
            // everything as it is. Any other result closes the called screen with the result as
            // _return.
            if (result == null || result is false) return null;
            if (Current is not ScreenEvent) return null;
            return RunAction(new ScreenAction("Return", new List<object?> { result }, new Dictionary<string, object?>()));
        }
        return RunAction(callback);
    }

    private object? CallFunction(string name, List<object?> args, Dictionary<string, object?> named, SourcePos pos)
    {
        if (!Registry.Functions.TryGetValue(name, out var function))
            throw new ScriptRuntimeException(pos, $"unknown function '{name}'");
        // Handlers can be invoked through reflection, which wraps their exceptions in
        // TargetInvocationException. A wrapped JumpSignal is unwrapped and rethrown so the jump
        // still happens, and other wrapped errors report the inner message.
        try
        {
            return function.Handler.Invoke(new PluginContext(State, Database), args, named);
        }
        catch (JumpSignal)
        {
            throw;
        }
        catch (ScriptRuntimeException)
        {
            // A script error already names its place, so the last catch doesn't wrap it again.
            throw;
        }
        catch (TargetInvocationException t) when (t.InnerException is JumpSignal jump)
        {
            throw jump;
        }
        catch (Exception e)
        {
            throw new ScriptRuntimeException(pos, $"{name}(): {((e as TargetInvocationException)?.InnerException?.Message ?? e.Message)}");
        }
    }

    /// <summary>
    /// Dispatches on the action's kind. Kinds that move the game return the new stop, and the rest
    /// change state or queue effects and return null.
    /// </summary>
    private RuntimeEvent? DoScreenAction(ScreenAction a, SourcePos pos)
    {
        switch (a.Kind)
        {
            case "NullAction":
                return null;
            case "Jump":
                // Jump and Call close every called screen first, and Call returns to ResumeIp.
                LeaveInteraction();
                SetIp(LabelIp(a.Text(0, ""), pos));
                return Run();
            case "Call":
                LeaveInteraction();
                State.CallStack.Add(Frame(ResumeIp()));
                SetIp(LabelIp(a.Text(0, ""), pos));
                return Run();
            case "Return":
            {
                // Return ends a called screen only while the game is waiting on one: _return gets
                // the first argument, or true with none, the newest called screen is removed, and
                // the story moves past the call. Otherwise the action goes to the host as a UI
                // effect.
                if (Current is ScreenEvent && State.Screens.LastOrDefault(s => s.Called) is { } called)
                {
                    State.Vars["_return"] = a.Args.Count > 0 ? a.Args[0] : true;
                    State.Screens.Remove(called);
                    Advance();
                    return Run();
                }
                _effects.Add(new UiActionEffect(a));
                return null;
            }
            case "_choose":
            {
                // The index is truncated, and a non-number picks option 0.
                return Choose((int)(Values.TryNumber(a.Arg(0), out var index) ? index : 0));
            }
            case "Show":
            case "ShowTransient":
            {
                // transition is removed from the named arguments so the screen doesn't receive it.
                // The first positional argument is the screen name, and the rest are passed as its
                // arguments.
                var named = a.Named.Where(kv => kv.Key != "transition").ToDictionary(kv => kv.Key, kv => kv.Value);
                var trans = a.Named.TryGetValue("transition", out var t) ? t as TransitionSpec : null;
                ShowScreen(a.Text(0, ""), a.Args.Skip(1).ToList(), named, trans, false, pos);
                return null;
            }
            case "Hide":
            {
                // The transition comes from transition=, else from the second positional argument.
                var trans = a.Named.TryGetValue("transition", out var t) ? t as TransitionSpec : a.Arg(1) as TransitionSpec;
                // With no name given, Hide closes the screen the action was made in, through its
                // scope's tag. With neither, nothing happens.
                var name = a.Args.Count > 0 && a.Args[0] != null ? a.Text(0, "") : a.Scope?.Tag;
                if (name == null) return null;
                var wasCalled = State.Screens.Any(s => s.Called && (s.Tag == name || s.Name == name));
                HideScreen(name, trans, pos);
                // Hiding a called screen while it is the current stop ends the call with _return
                // set to null and continues the story.
                if (wasCalled && Current is ScreenEvent)
                {
                    State.Vars["_return"] = null;
                    Advance();
                    return Run();
                }
                return null;
            }
            case "ToggleScreen":
            {
                var trans = a.Named.TryGetValue("transition", out var t) ? t as TransitionSpec : a.Arg(1) as TransitionSpec;
                // If any matching screen is showing, it is hidden. Otherwise the screen is shown
                // with the arguments after the second, because the second is the transition.
                if (!HideScreen(a.Text(0, ""), trans, pos))
                    ShowScreen(a.Text(0, ""), a.Args.Skip(2).ToList(), new Dictionary<string, object?>(), trans, false, pos);
                return null;
            }
            case "SetVariable":
                // Values are normalised before being stored in game variables.
                SetVar(a.Text(0, ""), a.Arg(1));
                return null;
            case "ToggleVariable":
            {
                var name = a.Text(0, "");
                // on defaults to true and off to false. A value equal to on flips to off, and
                // anything else becomes on. Example: ToggleVariable("mode", "a", "b") with mode =
                // "c" sets "a".
                var on = a.Args.Count > 1 ? a.Args[1] : true;
                var off = a.Args.Count > 2 ? a.Args[2] : false;
                SetVar(name, Values.AreEqual(State.Vars.GetValueOrDefault(name), on) ? off : on);
                return null;
            }
            case "SetScreenVariable":
            case "SetLocalVariable":
                // Screen and local variables are written into the scope the action was marked
                // with, unnormalised. Without a scope, ScopeVars throws.
                ScopeVars(a, pos)[a.Text(0, "")] = a.Arg(1);
                return null;
            case "ToggleScreenVariable":
            case "ToggleLocalVariable":
            {
                var vars = ScopeVars(a, pos);
                var on = a.Args.Count > 1 ? a.Args[1] : true;
                var off = a.Args.Count > 2 ? a.Args[2] : false;
                vars[a.Text(0, "")] = Values.AreEqual(vars.GetValueOrDefault(a.Text(0, "")), on) ? off : on;
                return null;
            }
            case "SetDict":
            case "SetField":
            {
                // A record gets the field set by key. A list is changed only when the index reads
                // as a number within range, and the index is truncated. Example: SetField(items,
                // 1.7, "x") sets items[1].
                if (a.Arg(0) is Dictionary<string, object> dict)
                    dict[a.Text(1, "")] = a.Arg(2);
                else if (a.Arg(0) is List<object> list && Values.TryNumber(a.Arg(1), out var i) && i >= 0 && i < list.Count)
                    list[(int)i] = a.Arg(2);
                else
                    throw new ScriptRuntimeException(pos, $"{a.Kind} needs a record or list first");
                return null;
            }
            case "ToggleDict":
            {
                if (a.Arg(0) is Dictionary<string, object> dict)
                    dict[a.Text(1, "")] = !Values.Truthy(dict.GetValueOrDefault(a.Text(1, "")));
                return null;
            }
            case "AddToSet":
            {
                // Lists stand in for sets: an item equal to one already present isn't added again,
                // and removal drops every equal copy.
                if (a.Arg(0) is List<object> set && !set.Any(x => Values.AreEqual(x, a.Arg(1))))
                    set.Add(a.Arg(1));
                return null;
            }
            case "RemoveFromSet":
            {
                if (a.Arg(0) is List<object> set)
                    set.RemoveAll(x => Values.AreEqual(x, a.Arg(1)));
                return null;
            }
            case "Notify":
                Notify(a.Text(0, ""));
                return null;
            case "Play":
            case "Queue":
            {
                var channel = Channel(a.Text(0, ""), pos);
                // A list argument gives several files. Otherwise the second argument's text is the
                // single file.
                var files = a.Arg(1) is List<object> many
                    ? many.Select(x => Values.Display(x)).ToList()
                    : new List<string> { a.Text(1, "") };
                var loop = a.Named.TryGetValue("loop", out var l) ? Values.Truthy(l) : channel.Loop;
                _effects.Add(new PlayEffect(channel, files, null, null, loop, 1, a.Kind == "Queue"));
                // Only a looping Play is recorded in the scene, without a volume being set, and
                // the channel's multi flag isn't consulted here.
                if (loop && a.Kind == "Play")
                    State.Scene.Channels[channel.Name] = new ChannelPlaying { Files = files, Loop = true };
                return null;
            }
            case "Stop":
            {
                var channel = Channel(a.Text(0, ""), pos);
                State.Scene.Channels.Remove(channel.Name);
                _effects.Add(new StopEffect(channel.Name,
                    a.Named.TryGetValue("fadeout", out var f) && Values.TryNumber(f, out var secs) ? (double?)secs : null));
                return null;
            }
            case "Function":
            {
                // The first argument names the function, either as a reference or as a string. The
                // remaining positional arguments and all named ones are passed to it.
                var name = a.Arg(0) switch
                {
                    FunctionRef f => f.Name,
                    string s => s,
                    _ => throw new ScriptRuntimeException(pos, "Function() needs a function, like Function(Bag.Add, \"potion\")"),
                };
                CallFunction(name, a.Args.Skip(1).ToList(), new Dictionary<string, object?>(a.Named), pos);
                return null;
            }
            case "Give":
            case "Take":
            {
                var item = a.Text(0, "");
                if (!Database.Items.ContainsKey(item))
                    throw new ScriptRuntimeException(pos, $"unknown item '{item}'");
                // The count is truncated, so 2.9 gives 2, whereas the give instruction rounds.
                var count = Values.TryNumber(a.Arg(1), out var n) ? (int)n : 1;
                var ctx = new PluginContext(State, Database);
                if (a.Kind == "Give") ctx.GiveItem(item, count);
                else ctx.TakeItem(item, count);
                return null;
            }
            default:
                // Kinds the host handles itself are passed on as effects. Any other unknown kind
                // is an error.
                if (ScreenActions.PlayerKinds.Contains(a.Kind))
                {
                    _effects.Add(new UiActionEffect(a));
                    return null;
                }
                throw new ScriptRuntimeException(pos, $"{a.Kind} isn't an action a button can run");
        }
    }

    private void SetVar(string name, object? value) => State.Vars[name] = Values.Normalize(value);

    private Dictionary<string, object?> ScopeVars(ScreenAction a, SourcePos pos) =>
        a.Scope?.Vars ?? throw new ScriptRuntimeException(pos, $"{a.Kind} only works inside a screen");

    /// <summary>Whether a button with this action shows as selected.</summary>
    public bool IsSelected(object? action) => action switch
    {
        List<object> list => list.Count > 0 && list.Any(IsSelected),
        ScreenAction { Kind: "SetVariable" } a =>
            Values.AreEqual(State.Vars.GetValueOrDefault(a.Text(0, "")), a.Arg(1)),
        ScreenAction { Kind: "ToggleVariable" } a =>
            Values.AreEqual(State.Vars.GetValueOrDefault(a.Text(0, "")), a.Args.Count > 1 ? a.Args[1] : true),
        ScreenAction { Kind: "SetScreenVariable" or "SetLocalVariable" } a =>
            a.Scope != null && Values.AreEqual(a.Scope.Vars.GetValueOrDefault(a.Text(0, "")), a.Arg(1)),
        ScreenAction { Kind: "ToggleScreenVariable" or "ToggleLocalVariable" } a =>
            a.Scope != null && Values.AreEqual(a.Scope.Vars.GetValueOrDefault(a.Text(0, "")), a.Args.Count > 1 ? a.Args[1] : true),
        ScreenAction { Kind: "SetDict" or "SetField" } a =>
            a.Arg(0) is Dictionary<string, object> d && Values.AreEqual(d.GetValueOrDefault(a.Text(1, "")), a.Arg(2)),
        ScreenAction { Kind: "Show" or "ToggleScreen" or "ShowTransient" } a =>
            IsScreenShowing(a.Text(0, "")),
        _ => false,
    };

    /// <summary>Whether a button with this action can be clicked.</summary>
    public bool IsSensitive(object? action) => action switch
    {
        List<object> list => list.All(IsSensitive),
        ScreenAction { Kind: "Jump" or "Call" } a => Program.Labels.ContainsKey(a.Text(0, "")),
        ScreenAction { Kind: "Take" } a =>
            Database.Items.ContainsKey(a.Text(0, "")) && State.Inventory.GetValueOrDefault(a.Text(0, "")) > 0,
        _ => true,
    };

    /// <summary>A bar's value and range, or null when it isn't a bar value.</summary>
    public (double Value, double Max)? ReadBarValue(object? value) => value switch
    {
        double d => (d, 1),
        ScreenAction { Kind: "StaticValue" } a =>
            (Num(a.Opt("value", 0), 0), Num(a.Opt("range", 1), 1)),
        ScreenAction { Kind: "VariableValue" } a =>
            (Num(State.Vars.GetValueOrDefault(a.Text(0, "")), 0), Num(a.Opt("range", 1), 1)),
        ScreenAction { Kind: "ScreenVariableValue" or "LocalVariableValue" } a =>
            (Num(a.Scope?.Vars.GetValueOrDefault(a.Text(0, "")), 0), Num(a.Opt("range", 1), 1)),
        ScreenAction { Kind: "DictValue" } a =>
            (Num((a.Arg(0) as Dictionary<string, object>)?.GetValueOrDefault(a.Text(1, "")), 0), Num(a.Opt("range", 2), 1)),
        _ => null,
    };

    /// <summary>
    /// Writes a dragged bar value back to where ReadBarValue read it, rounded to the bar's step.
    /// Other kinds, StaticValue included, are ignored.
    /// </summary>
    public void WriteBarValue(object? value, double v)
    {
        if (value is not ScreenAction a) return;
        switch (a.Kind)
        {
            case "VariableValue":
                SetVar(a.Text(0, ""), RoundToStep(a, v));
                break;
            case "ScreenVariableValue":
            case "LocalVariableValue":
                if (a.Scope != null) a.Scope.Vars[a.Text(0, "")] = RoundToStep(a, v);
                break;
            case "DictValue":
                if (a.Arg(0) is Dictionary<string, object> d) d[a.Text(1, "")] = RoundToStep(a, v);
                break;
        }
    }

    /// <summary>Round a bar value to its step; a whole-number range above 1 steps by 1 when no step is given.</summary>
    private static double RoundToStep(ScreenAction a, double v)
    {
        // The range comes from range=, else the positional argument after the name (after the key
        // for DictValue), defaulting to 1. Example: range 10 with no step gives step 1, so 3.6
        // stores 4. Range 1 keeps 0.37 as it is, and step 0.25 turns 0.6 into 0.5.
        var step = a.Named.TryGetValue("step", out var s) && Values.TryNumber(s, out var n) && n > 0 ? n : 0;
        var range = Num(a.Named.TryGetValue("range", out var r) ? r : a.Arg(a.Kind == "DictValue" ? 2 : 1), 1);
        if (step == 0 && range == Math.Floor(range) && range > 1) step = 1;
        return step > 0 ? Math.Round(v / step) * step : v;
    }

    /// <summary>
    /// Anything that isn't a number gives the fallback, so a non-numeric range reads as 1.
    /// </summary>
    private static double Num(object? v, double fallback) => Values.TryNumber(v, out var n) ? n : fallback;

    /// <summary>
    /// An action's own scope wins over the scope passed in, and a missing variable reads as an
    /// empty string.
    /// </summary>
    public string ReadInputValue(object? value, ScreenState? scope) => value switch
    {
        ScreenAction { Kind: "VariableInputValue" } a =>
            Values.Display(State.Vars.GetValueOrDefault(a.Text(0, "")) ?? ""),
        ScreenAction { Kind: "ScreenVariableInputValue" or "LocalVariableInputValue" } a =>
            Values.Display((a.Scope ?? scope)?.Vars.GetValueOrDefault(a.Text(0, "")) ?? ""),
        _ => "",
    };

    /// <summary>
    /// The raw text is stored. Game variables go through SetVar, and scoped ones are written as
    /// given.
    /// </summary>
    public void WriteInputValue(object? value, string text, ScreenState? scope)
    {
        if (value is not ScreenAction a) return;
        switch (a.Kind)
        {
            case "VariableInputValue":
                SetVar(a.Text(0, ""), text);
                break;
            case "ScreenVariableInputValue":
            case "LocalVariableInputValue":
                if ((a.Scope ?? scope) is { } target) target.Vars[a.Text(0, "")] = text;
                break;
        }
    }

    /// <summary>
    /// Each parameter takes its positional argument if there is one, else a named argument of the
    /// same name, else its default. A default is evaluated with the locals bound so far, so it can
    /// use earlier parameters.
    /// </summary>
    private Dictionary<string, object?> BindParams(ScreenDef def, ScreenState st, SourcePos pos)
    {
        var locals = new Dictionary<string, object?>();
        var ps = def.Params ?? Array.Empty<ScreenParam>();
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i];
            if (i < st.Args.Count)
                locals[p.Name] = st.Args[i];
            else if (st.Named.TryGetValue(p.Name, out var v))
                locals[p.Name] = v;
            else if (p.Default != null)
                locals[p.Name] = _eval.Eval(p.Default, State, pos, locals);
            else
                throw new ScriptRuntimeException(def.Pos, $"screen {def.Name} needs a value for '{p.Name}'");
        }
        // Surplus positional arguments fail after binding, while named arguments that match no
        // parameter aren't checked.
        if (st.Args.Count > ps.Count)
            throw new ScriptRuntimeException(pos, $"screen {def.Name} takes {ps.Count} argument(s) but got {st.Args.Count}");
        return locals;
    }

    /// <summary>A bare word that names nothing stands for itself (style names, layers, fonts).</summary>
    private object? EvalName(Expr e, IReadOnlyDictionary<string, object?> locals, SourcePos pos)
    {
        // Example: style_prefix quick gives the string "quick", unless a local, game variable or
        // define called quick exists, in which case that value is used.
        if (e is not NameExpr n || locals.ContainsKey(n.Name) || State.Vars.ContainsKey(n.Name) || _constants.ContainsKey(n.Name))
            return _eval.Eval(e, State, pos, locals);
        return n.Name;
    }

    /// <summary>Build the tree of UI nodes a showing screen describes.</summary>
    public UiNode BuildScreen(ScreenState st, IReadOnlyDictionary<string, object?>? extra = null)
    {
        Game.Bind(this);
        if (!Program.Screens.TryGetValue(st.Name, out var def))
            throw new ScriptRuntimeException(new SourcePos("<screen>", 0), $"there is no screen '{st.Name}'");
        // Parameters are bound again from the stored arguments on every build, and extra values
        // then override them.
        var locals = BindParams(def, st, def.Pos);
        if (extra != null)
            foreach (var (k, v) in extra)
                locals[k] = v;
        var root = new UiNode { Kind = "fixed", Path = st.Name, Screen = st, Pos = def.Pos };
        string? prefix = null;
        foreach (var (prop, e) in def.Props)
        {
            // style_prefix is held back for the children rather than set on the root. tag, layer
            // and the prefix read bare words as names.
            var v = prop is "style_prefix" or "tag" or "layer"
                ? EvalName(e, locals, def.Pos)
                : _eval.Eval(e, State, def.Pos, locals);
            if (prop == "style_prefix") prefix = v as string;
            else root.Props[prop] = v;
        }
        // Depth starts at 0 and counts only nested 'use' statements.
        BuildBody(def.Body, root, new BuildCtx(st, locals, 0), prefix);
        return root;
    }

    private void BuildBody(IReadOnlyList<SNode> body, UiNode parent, BuildCtx ctx, string? prefix)
    {
        foreach (var node in body)
        {
            switch (node)
            {
                case SDefault d:
                    // A screen default is evaluated once per shown screen and kept in its Vars, so
                    // later builds reuse that value, including changes made by actions. The local
                    // mirrors it for this build.
                    if (!ctx.Screen.Vars.ContainsKey(d.Name))
                        ctx.Screen.Vars[d.Name] = _eval.Eval(d.Value, State, d.Pos, ctx.Locals);
                    ctx.Locals[d.Name] = ctx.Screen.Vars[d.Name];
                    break;
                case SAssign assign:
                {
                    // Assignments inside a screen change only this build's locals. An augmented
                    // one reads the old value from the locals, else from game variables.
                    var v = _eval.Eval(assign.Value, State, assign.Pos, ctx.Locals);
                    if (assign.Op != "=")
                    {
                        if (!ctx.Locals.TryGetValue(assign.Name, out var old) && !State.Vars.TryGetValue(assign.Name, out old))
                            throw new ScriptRuntimeException(assign.Pos, $"unknown variable '{assign.Name}'");
                        v = Evaluator.Binary(assign.Op.Substring(0, 1), old, v, assign.Pos);
                    }
                    ctx.Locals[assign.Name] = v;
                    break;
                }
                case SIf { IsShowIf: true } showIf:
                {
                    // every branch is built; only the first true one shows
                    var taken = false;
                    foreach (var (cond, branch) in showIf.Branches)
                    {
                        // Nodes added by each branch are marked with whether that branch is the
                        // one shown. Once a branch is taken, later true branches stay hidden.
                        var shown = !taken && (cond == null || Values.Truthy(_eval.Eval(cond, State, showIf.Pos, ctx.Locals)));
                        taken |= shown;
                        var first = parent.Children.Count;
                        BuildBody(branch, parent, ctx, prefix);
                        for (int i = first; i < parent.Children.Count; i++)
                            parent.Children[i].ShowIf = shown;
                    }
                    break;
                }
                case SIf ifNode:
                    foreach (var (cond, branch) in ifNode.Branches)
                    {
                        // A plain if builds only the first true branch, and a null condition is
                        // the else.
                        if (cond == null || Values.Truthy(_eval.Eval(cond, State, ifNode.Pos, ctx.Locals)))
                        {
                            BuildBody(branch, parent, ctx, prefix);
                            break;
                        }
                    }
                    break;
                case SFor loop:
                {
                    var seq = _eval.Eval(loop.Seq, State, loop.Pos, ctx.Locals);
                    // The sequence is copied first. Dictionaries give their keys, strings give
                    // one-character strings, and a number n gives the doubles 0 to n-1 after
                    // truncation, so 3.7 gives 0, 1, 2.
                    List<object> items = seq switch
                    {
                        List<object> list => list.ToList(),
                        Dictionary<string, object> dict => dict.Keys.Cast<object>().ToList(),
                        string s => s.Select(ch => (object)ch.ToString()).ToList(),
                        double n => Enumerable.Range(0, (int)n).Select(k => (object)(double)k).ToList(),
                        _ => throw new ScriptRuntimeException(loop.Pos, $"can't loop over {Values.TypeName(seq)}"),
                    };
                    foreach (var item in items)
                    {
                        // Loop variables go into the shared locals and stay set after the loop.
                        // Several names unpack a list item, and missing parts become null.
                        if (loop.Vars.Count == 1)
                            ctx.Locals[loop.Vars[0]] = item;
                        else
                        {
                            if (item is not List<object> parts)
                                throw new ScriptRuntimeException(loop.Pos, $"can't split {Values.TypeName(item)} into {loop.Vars.Count} names");
                            for (int i = 0; i < loop.Vars.Count; i++)
                                ctx.Locals[loop.Vars[i]] = i < parts.Count ? parts[i] : null;
                        }
                        BuildBody(loop.Body, parent, ctx, prefix);
                    }
                    break;
                }
                case SUse use:
                {
                    // Nesting deeper than 20 'use' levels is reported as a likely self-use rather
                    // than recursing further.
                    if (ctx.Depth > 20)
                        throw new ScriptRuntimeException(use.Pos, "screens use each other too deeply (is a screen using itself?)");
                    if (!Program.Screens.TryGetValue(use.Screen, out var def))
                        throw new ScriptRuntimeException(use.Pos, $"there is no screen '{use.Screen}'");
                    var used = new ScreenState
                    {
                        Name = use.Screen,
                        Args = use.Args.Select(a => _eval.Eval(a, State, use.Pos, ctx.Locals)).ToList(),
                        Named = use.Named.ToDictionary(kv => kv.Key, kv => _eval.Eval(kv.Value, State, use.Pos, ctx.Locals)),
                    };
                    // The used screen gets its own locals from its parameters, not the caller's.
                    // It shares the caller's ScreenState, so its defaults live in the same Vars.
                    var locals = BindParams(def, used, use.Pos);
                    // The used screen inherits the caller's style prefix unless it declares its
                    // own.
                    var usedPrefix = prefix;
                    foreach (var (prop, e) in def.Props)
                        if (prop == "style_prefix")
                            usedPrefix = EvalName(e, locals, def.Pos) as string;
                    BuildBody(def.Body, parent, new BuildCtx(ctx.Screen, locals, ctx.Depth + 1), usedPrefix);
                    break;
                }
                case SElement element:
                    parent.Children.Add(BuildElement(element, parent, ctx, prefix));
                    break;
            }
        }
    }

    /// <summary>
    /// A number for a position or size becomes a Place: pixels when written
    /// as an int (or, when not a literal, a whole number beyond ±1), else a
    /// fraction of the space.
    /// </summary>
    private static object? Coord(Expr? e, object? v)
    {
        // Example: 'xpos 100' gives 100 pixels, 'xpos 0.5' gives half the space, and a literal 1
        // gives 1 pixel. A computed 1.0 is a fraction, while a computed 300.0 counts as pixels.
        if (v is double d)
        {
            var isInt = e switch
            {
                LiteralExpr literal => literal.IsInt,
                UnaryExpr { Op: "-", Operand: LiteralExpr negated } => negated.IsInt,
                _ => d == Math.Floor(d) && Math.Abs(d) > 1,
            };
            return new Place(d, isInt);
        }
        // A list is converted item by item, using the matching item of a list expression to tell
        // int literals apart.
        if (v is List<object> list)
            return list.Select((x, i) => Coord(e is ListExpr items && i < items.Items.Count ? items.Items[i] : null, x)).ToList();
        return v;
    }

    /// <summary>Store a property, spreading shorthands (align, pos, padding...) into the ones the UI reads.</summary>
    private static void SetProp(Dictionary<string, object?> props, string key, object? v)
    {
        switch (key)
        {
            case "align":
                // align splits into xalign and yalign, each setting position and anchor to the
                // same fraction. Example: align (0.5, 1.0) gives xpos and xanchor 0.5 and ypos and
                // yanchor 1.0, all as fractions even for 1.0.
                SetProp(props, "xalign", Part(v, 0));
                SetProp(props, "yalign", Part(v, 1));
                return;
            case "xalign":
                props["xpos"] = new Place(AsPlace(v).Value, false);
                props["xanchor"] = new Place(AsPlace(v).Value, false);
                return;
            case "yalign":
                props["ypos"] = new Place(AsPlace(v).Value, false);
                props["yanchor"] = new Place(AsPlace(v).Value, false);
                return;
            case "xcenter":
                props["xpos"] = AsPlace(v);
                // xcenter keeps the given place for the position and anchors at the middle.
                props["xanchor"] = new Place(0.5, false);
                return;
            case "ycenter":
                props["ypos"] = AsPlace(v);
                props["yanchor"] = new Place(0.5, false);
                return;
            case "xycenter":
                SetProp(props, "xcenter", Part(v, 0));
                SetProp(props, "ycenter", Part(v, 1));
                return;
            case "pos":
                // Pairs take item 0 for x and item 1 for y, and a single value fills both.
                props["xpos"] = Part(v, 0);
                props["ypos"] = Part(v, 1);
                return;
            case "anchor":
                props["xanchor"] = Part(v, 0);
                props["yanchor"] = Part(v, 1);
                return;
            case "offset":
                props["xoffset"] = Part(v, 0);
                props["yoffset"] = Part(v, 1);
                return;
            case "xysize":
                props["xsize"] = Part(v, 0);
                props["ysize"] = Part(v, 1);
                return;
            case "maximum":
                props["xmaximum"] = Part(v, 0);
                props["ymaximum"] = Part(v, 1);
                return;
            case "minimum":
                props["xminimum"] = Part(v, 0);
                props["yminimum"] = Part(v, 1);
                return;
            case "area":
                props["xpos"] = Part(v, 0);
                props["ypos"] = Part(v, 1);
                props["xsize"] = Part(v, 2);
                props["ysize"] = Part(v, 3);
                return;
            case "margin":
            case "padding":
                // Four values go to left, top, right and bottom. Otherwise item 0 fills left and
                // right, and item 1 fills top and bottom: padding (40, 24) gives 40 horizontally
                // and 24 vertically, and a single number fills all four.
                if (v is List<object> { Count: 4 } sides)
                {
                    props["left_" + key] = sides[0];
                    props["top_" + key] = sides[1];
                    props["right_" + key] = sides[2];
                    props["bottom_" + key] = sides[3];
                    return;
                }
                props["left_" + key] = props["right_" + key] = Part(v, 0);
                props["top_" + key] = props["bottom_" + key] = Part(v, 1);
                return;
            case "xmargin":
            case "xpadding":
            {
                // key[1..] drops the leading x or y, so xpadding sets left_padding and
                // right_padding.
                var what = key[1..];
                props["left_" + what] = props["right_" + what] = v;
                return;
            }
            case "ymargin":
            case "ypadding":
            {
                var what = key[1..];
                props["top_" + what] = props["bottom_" + what] = v;
                return;
            }
            case "xfill":
            case "yfill":
                // Fill flags are stored as booleans from their truthiness.
                props[key] = Values.Truthy(v);
                return;
            case "textalign":
                props["text_align"] = v;
                return;
        }
        // a plain property replaces its per-state versions; a per-state one is just set
        if (!StatePrefixes.Any(p => key.StartsWith(p)))
            foreach (var p in StatePrefixes)
                props.Remove(p + key);
        // Example: a style's hover_color is removed when an element sets color, so the plain
        // colour shows in every state.
        props[key] = v;
    }

    /// <summary>
    /// Maps an element kind to the style it draws from when no style is given.
    /// </summary>
    private static string BaseStyle(string kind) => kind switch
    {
        "textbutton" or "button" => "button",
        "imagebutton" => "image_button",
        "add" => "image",
        "null" => "default",
        _ => kind,
    };

    private UiNode BuildElement(SElement el, UiNode parent, BuildCtx ctx, string? prefix)
    {
        var pos = el.Pos;
        var locals = ctx.Locals;
        // elements from the same line (in a loop) get numbered paths
        var twins = parent.Children.Count(c => c.Pos == pos);
        var node = new UiNode
        {
            Kind = el.Kind,
            Path = $"{parent.Path}/L{pos.Line}{(twins > 0 ? "." + twins : "")}",
            Screen = ctx.Screen,
            Pos = pos,
        };
        var props = new List<(string, Expr, object?)>();
        var elementPrefix = prefix;
        string? style = null;
        foreach (var (key, e) in el.Props)
        {
            // style, style_prefix, id and style_suffix read bare words as names, and other
            // properties are evaluated normally. Position and size properties, including
            // state-prefixed ones, become Place values.
            var v = key is "style" or "style_prefix" or "id" or "style_suffix"
                ? EvalName(e, locals, pos)
                : _eval.Eval(e, State, pos, locals);
            if (CoordProps.Contains(StripState(key)))
                v = Coord(e, v);
            if (key == "style") style = v as string;
            else if (key == "style_prefix") elementPrefix = v as string;
            else props.Add((key, e, v));
        }
        // An element's own style_prefix applies to the element itself, and otherwise the inherited
        // prefix is used. Example: prefix "quick" on a textbutton gives the style "quick_button".
        var stylePrefix = el.Props.Any(p => p.Item1 == "style_prefix") ? elementPrefix : prefix;
        var baseStyle = BaseStyle(el.Kind);
        style ??= stylePrefix != null ? $"{stylePrefix}_{baseStyle}" : baseStyle;
        node.Style = style;
        // Style properties are spread first, so the element's own properties override them.
        foreach (var (k, v) in ResolveStyle(style))
            SetProp(node.Props, k, v);
        foreach (var (key, _, v) in props)
            if (!(el.Kind is "textbutton" or "label") || !key.StartsWith("text_"))
                SetProp(node.Props, key, MarkScope(v, ctx.Screen));

        foreach (var atExpr in el.At)
        {
            // An 'at' entry can name a transform, call one with arguments evaluated now, or
            // evaluate to a Transform(...) value, which is stored under the name "Transform" with
            // its properties.
            TransformRef? transform = atExpr is NameExpr n && Program.Transforms.ContainsKey(n.Name)
                ? new TransformRef { Name = n.Name }
                : null;
            if (transform == null && atExpr is CallExpr call && Program.Transforms.ContainsKey(call.Function))
                transform = new TransformRef
                {
                    Name = call.Function,
                    Args = call.Args.Select(x => _eval.Eval(x, State, pos, locals)).ToList(),
                    Named = call.Named.ToDictionary(kv => kv.Key, kv => _eval.Eval(kv.Value, State, pos, locals)),
                };
            if (transform == null)
            {
                var value = _eval.Eval(atExpr, State, pos, locals);
                if (value is TransformValue tv)
                    transform = new TransformRef { Name = "Transform", Named = tv.Props.ToDictionary(kv => kv.Key, kv => kv.Value) };
                else
                    throw new ScriptRuntimeException(pos, $"'at' needs a transform, but got {Values.TypeName(value)}");
            }
            node.At.Add(transform);
        }
        foreach (var arg in el.Positional)
            node.Args.Add(_eval.Eval(arg, State, pos, locals));

        switch (el.Kind)
        {
            case "text":
            {
                var text = node.Args.Count > 0 ? Values.Display(node.Args[0]) : "";
                // A node with id "what" keeps its text uninterpolated. Other text is translated,
                // then interpolated with the screen locals.
                if (node.Id != "what")
                    text = InterpolateScreen(Translation.Str(text), locals, pos);
                node.Args.Clear();
                node.Args.Add(text);
                break;
            }
            case "textbutton":
            case "label":
            {
                // the text goes into a child text node styled <style>_text
                var text = InterpolateScreen(Translation.Str(node.Args.Count > 0 ? Values.Display(node.Args[0]) : ""), locals, pos);
                node.Args.Clear();
                node.Kind = el.Kind == "textbutton" ? "button" : "frame";
                var label = new UiNode { Kind = "text", Path = node.Path + "/t", Screen = ctx.Screen, Pos = pos, Style = style + "_text" };
                foreach (var (k, v) in ResolveStyle(style + "_text"))
                    SetProp(label.Props, k, v);
                foreach (var (key, _, v) in props)
                    if (key.StartsWith("text_"))
                        SetProp(label.Props, key[5..], v);
                label.Args.Add(text);
                node.Children.Add(label);
                // Returns early, so children written under a text button or label aren't built.
                return node;
            }
            case "imagebutton":
                // Positional images fill idle and hover unless those are given as properties, and
                // auto fills the remaining states.
                if (node.Args.Count > 0 && !node.Has("idle")) node.Props["idle"] = node.Args[0];
                if (node.Args.Count > 1 && !node.Has("hover")) node.Props["hover"] = node.Args[1];
                ExpandAuto(node);
                break;
            case "imagemap":
                ExpandAuto(node);
                break;
            case "drag":
            {
                // A drag's child fills idle, hover_child fills hover, and clicked becomes its
                // action, each only where not already set.
                var idle = node.Get("idle_child") ?? node.Get("child");
                if (idle != null && !node.Has("idle")) node.Props["idle"] = idle;
                var hover = node.Get("hover_child");
                if (hover != null && !node.Has("hover")) node.Props["hover"] = hover;
                var clicked = node.Get("clicked");
                if (clicked != null && !node.Has("action")) node.Props["action"] = clicked;
                break;
            }
            case "grid":
                // A grid needs columns and rows as its first two positional arguments.
                if (node.Args.Count < 2)
                    throw new ScriptRuntimeException(pos, "grid needs columns and rows, like: grid 3 2:");
                break;
        }
        // Children get the element's prefix, which is the inherited one unless the element set its
        // own.
        BuildBody(el.Children, node, ctx, elementPrefix);
        return node;
    }

    /// <summary>
    /// Screen node transforms use stamp 0 and top-left defaults. ComputeNodeTransformDone repeats
    /// the same computation for its done flag.
    /// </summary>
    public TransformProps ComputeNodeTransform(UiNode n, double t, string evt) =>
        _transforms.Compute(n.At, t, State, evt, 0, TransformProps.TopLeft()).Item1;

    public bool ComputeNodeTransformDone(UiNode n, double t, string evt) =>
        _transforms.Compute(n.At, t, State, evt, 0, TransformProps.TopLeft()).Item2;

    private static string StripState(string k)
    {
        // Longer prefixes come first in the table, so "selected_idle_xpos" strips to "xpos" rather
        // than stopping after "selected_".
        foreach (var p in StatePrefixes)
            if (k.StartsWith(p)) return k[p.Length..];
        return k;
    }

    /// <summary>Tie screen actions to the screen they were made in, so screen variables resolve.</summary>
    private static object? MarkScope(object? v, ScreenState scope) => v switch
    {
        ScreenAction { Scope: null } a => a with { Scope = scope },
        List<object> list when list.Any(x => x is ScreenAction or List<object>) => list.Select(x => MarkScope(x, scope)).ToList(),
        _ => v,
    };

    /// <summary>auto "name_%s.png" fills every state image that isn't given.</summary>
    private static void ExpandAuto(UiNode node)
    {
        // Example: auto "gui/btn_%s.png" fills hover with "gui/btn_hover.png", and likewise every
        // missing state, ground included.
        if (node.Get("auto") is not string pattern) return;
        foreach (var state in new[] { "idle", "hover", "selected_idle", "selected_hover", "insensitive", "ground" })
            if (!node.Has(state))
                node.Props[state] = new AutoImage(pattern.Replace("%s", state));
    }

    /// <summary>Like Interpolate, but screen locals count and [a.b] and [list[0]] reach inside values.</summary>
    private string InterpolateScreen(string text, IReadOnlyDictionary<string, object?> locals, SourcePos pos)
    {
        // Text with no bracket is returned untouched, without running the regex.
        if (!text.Contains('[')) return text;
        const string escaped = "\u0001";
        text = text.Replace("[[", escaped);
        text = ScreenInterp.Replace(text, m =>
        {
            var name = m.Groups[1].Value;
            // A whole name that is a game variable or define wins, even over a local of the same
            // name. Otherwise the first dotted part is looked up in the locals, then game
            // variables, then defines, and each later part must be a key of a record.
            if (!State.Vars.TryGetValue(name, out var value) && !_constants.TryGetValue(name, out value))
            {
                var parts = name.Split('.');
                if (!locals.TryGetValue(parts[0], out value) && !State.Vars.TryGetValue(parts[0], out value) && !_constants.TryGetValue(parts[0], out value))
                    throw new ScriptRuntimeException(pos, $"unknown variable '{parts[0]}' in [{name}]");
                for (int i = 1; i < parts.Length; i++)
                {
                    if (value is not Dictionary<string, object> record || !record.TryGetValue(parts[i], out var field))
                        throw new ScriptRuntimeException(pos, $"[{name}]: no '{parts[i]}'");
                    value = field;
                }
            }
            // An index applies only to a list and only within range; otherwise the value is shown
            // whole. Example: [items[1]] with items ["a", "b"] gives b.
            if (m.Groups[2].Success && value is List<object> list && int.TryParse(m.Groups[2].Value, out var index) && index < list.Count)
                value = list[index];
            return Values.Convert(Values.Display(value), m.Groups[3].Value);
        });
        return text.Replace(escaped, "[");
    }

    /// <summary>A style's properties after its whole parent chain, built-in styles included.</summary>
    public IReadOnlyDictionary<string, object?> ResolveStyle(string name) => ResolveStyle(name, 0);

    private Dictionary<string, object?> ResolveStyle(string name, int depth)
    {
        // Cached results are returned as they are, so a style's expressions are evaluated against
        // the game state only on its first lookup.
        if (_styleCache.TryGetValue(name, out var cached)) return cached;
        var props = new Dictionary<string, object?>();
        // Beyond 30 levels an empty set is returned without being cached, which ends a parent
        // cycle.
        if (depth > 30) return props;
        Program.Styles.TryGetValue(name, out var def);
        // without an explicit parent, "prefix_button" derives from "button" when that's a style
        var suffix = name[(name.IndexOf('_') + 1)..];
        string? parent;
        if (def?.Parent != null)
            parent = def.Parent;
        else if (name == "default")
            parent = null;
        else if (name.Contains('_') && (Program.Styles.ContainsKey(suffix) || BuiltinStyles.ContainsKey(suffix) || IsBaseStyle(suffix)))
            parent = suffix;
        else
            parent = "default";
        // The parent's resolved properties come first, then the built-in values for this name,
        // then the game's own style properties, each layer overriding the earlier ones through
        // SetProp.
        if (parent != null && parent != name)
            foreach (var (k, v) in ResolveStyle(parent, depth + 1))
                props[k] = v;
        if (BuiltinStyles.TryGetValue(name, out var builtin))
            foreach (var (k, v) in builtin)
                SetProp(props, k, v);
        if (def != null)
        {
            foreach (var (k, e) in def.Props)
            {
                // font reads a bare word as the font's name. Every other style value is evaluated
                // against the current game state.
                var v = k == "font" ? EvalName(e, new Dictionary<string, object?>(), def.Pos) : _eval.Eval(e, State, def.Pos);
                if (CoordProps.Contains(StripState(k)))
                    v = Coord(e, v);
                SetProp(props, k, v);
            }
        }
        // Styles reached as parents are cached too, so each link in a chain is resolved once.
        _styleCache[name] = props;
        return props;
    }

    /// <summary>
    /// Kind-level style names that count as parents of a prefixed style even when neither the game
    /// nor the built-in table defines them.
    /// </summary>
    private static bool IsBaseStyle(string s) => s is
        "button" or "window" or "button_text" or "text" or "vbox" or "vbar" or "hbox" or "grid"
        or "side" or "image_button" or "frame" or "fixed" or "timer" or "label" or "input" or "image"
        or "label_text" or "bar" or "key" or "viewport" or "imagemap" or "default" or "hotspot" or "mousearea";

    // ---- tables ----

    private static readonly HashSet<string> CoordProps = new()
    {
        "xpos", "ypos", "xanchor", "yanchor", "xcenter", "ycenter", "xsize", "ysize",
        "xmaximum", "ymaximum", "xminimum", "yminimum", "pos", "anchor", "xysize",
        "maximum", "minimum", "area", "xycenter", "width", "height", "xinitial", "yinitial",
    };

    /// <summary>
    /// Ordered longest first, so StripState matches "selected_idle_" before "selected_" or "idle_".
    /// </summary>
    private static readonly string[] StatePrefixes =
    {
        "selected_idle_", "selected_hover_", "selected_insensitive_", "idle_", "hover_", "selected_", "insensitive_",
    };

    /// <summary>
    /// Group 1 is the name, with dots allowed; group 2 is an optional list index in brackets; group
    /// 3 is an optional !conversion. Example: "[inv.items[0]]".
    /// </summary>
    private static readonly Regex ScreenInterp =
        new(@"\[([A-Za-z_][A-Za-z0-9_.]*)(?:\[(\d+)\])?(?:!([a-z]+))?\]", RegexOptions.Compiled);

    /// <summary>
    /// The same as ScreenInterp without the index group, so the conversion is group 2 here.
    /// </summary>
    private static readonly Regex Interp =
        new(@"\[([A-Za-z_][A-Za-z0-9_.]*)(?:!([a-z]+))?\]", RegexOptions.Compiled);

    /// <summary>
    /// Values merged into styles of these names before the game's own properties. Sizes given as
    /// Place are pixels, and colours are hex strings.
    /// </summary>
    private static readonly Dictionary<string, (string, object)[]> BuiltinStyles = new()
    {
        ["default"] = new (string, object)[] { ("size", 34.0), ("color", "#e4e4e4") },
        ["button_text"] = new (string, object)[]
        {
            ("size", 30.0), ("idle_color", "#e4e4e4"), ("hover_color", "#609cd4"),
            ("selected_color", "#609cd4"), ("insensitive_color", "#e4e4e466"),
        },
        ["frame"] = new (string, object)[] { ("background", "#1a1a1adb"), ("padding", 24.0) },
        ["window"] = new (string, object)[] { ("background", "#1a1a1adb"), ("padding", new List<object> { 40.0, 24.0 }) },
        ["label_text"] = new (string, object)[] { ("size", 40.0), ("color", "#96bade") },
        ["vbox"] = new (string, object)[] { ("spacing", 8.0) },
        ["hbox"] = new (string, object)[] { ("spacing", 8.0) },
        ["grid"] = new (string, object)[] { ("spacing", 8.0) },
        ["bar"] = new (string, object)[]
        {
            ("ysize", new Place(12, true)), ("xsize", new Place(400, true)), ("left_bar", "#609cd4cc"),
            ("right_bar", "#2d2d2d"), ("hover_left_bar", "#78b0e2"),
        },
        ["vbar"] = new (string, object)[]
        {
            ("xsize", new Place(12, true)), ("ysize", new Place(400, true)),
            ("top_bar", "#2d2d2d"), ("bottom_bar", "#609cd4cc"),
        },
        ["input"] = new (string, object)[] { ("color", "#96bade") },
    };

    /// <summary>Item i of a list value; a single value stands for every item.</summary>
    private static object? Part(object? v, int i) =>
        v is List<object> list ? (i < list.Count ? list[i] : null) : v;

    /// <summary>
    /// Numbers follow the same rule as computed Coord values: whole numbers beyond ±1 are pixels.
    /// Anything else, null included, becomes 0 pixels.
    /// </summary>
    private static Place AsPlace(object? v) => v switch
    {
        Place p => p,
        double d => new Place(d, d == Math.Floor(d) && Math.Abs(d) > 1),
        _ => new Place(0, true),
    };

    /// <summary>
    /// Carries the screen whose Vars hold defaults, the locals shared by nested bodies, and the
    /// 'use' depth.
    /// </summary>
    private sealed record BuildCtx(ScreenState Screen, Dictionary<string, object?> Locals, int Depth);
}
