using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CVNEngine.Runtime;
using CVNEngine.Saves;
using CVNEngine.Project;
using CVNEngine.Script;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Input;

using XnaColor = Microsoft.Xna.Framework.Color;
using XnaRect = Microsoft.Xna.Framework.Rectangle;
using Effect = CVNEngine.Runtime.Effect;

namespace CVNEngine.Player;

// Everything here is mechanics: the script decides what is shown and what happens.
// The images, positions, colours and sounds all come from the script file.

public sealed partial class VnGame : Microsoft.Xna.Framework.Game
{
    /// <summary>What the window shows: the title, the game, or one of the menu screens over them.</summary>
    private enum Mode { Title, Playing, Save, Load, Log, Settings, Bag, Error }

    private readonly string _folder;
    private readonly GraphicsDeviceManager _graphics;
    private readonly List<string> _errors = [];
    private readonly string? _autotestDir = Environment.GetEnvironmentVariable("VN_AUTOTEST");
    private SpriteBatch _batch = null!;
    private RenderTarget2D _frame = null!;
    private RenderTarget2D _scene = null!;
    private RenderTarget2D _from = null!;
    private GameProject _project = null!;
    private GameAssets _assets = null!;
    private Ui _ui = null!;
    private VnRuntime? _rt;
    private SaveManager _saves = null!;
    private AudioMixer _audio = null!;
    private Mode _mode;
    private Mode _back;
    private RuntimeEvent? _ev;
    private float _reveal;
    private float _autoTimer;
    private float _pauseTimer;
    private bool _auto;
    private bool _skip;
    private bool _hideBox;
    private bool _debug;
    private float _frameDt;
    private string? _toast;
    private float _toastT;
    private int _logScroll;
    private int _autotestShots;
    private const float NotifyTime = 3.5f;
    private RuntimeEvent? _lastShot;
    private float _settle;
    private bool _shotPending;
    private bool _firstDrawLogged;
    private const int NavW = 380;
    private int _hookStep;
    private string[]? _seq;
    private int _seqAt;
    private int _seqShots;
    private float _seqWait;
    // VN_SLOW_DRAW_MS=n sleeps n ms in every Draw, to see how the game copes with a slow machine.
    private static readonly int SlowDrawMs = int.TryParse(Environment.GetEnvironmentVariable("VN_SLOW_DRAW_MS"), out int ms) ? ms : 0;
    private const string OverwriteMsg = "Are you sure you want to overwrite your save?";
    private const string LoadMsg = "Loading will lose unsaved progress.\nAre you sure you want to do this?";
    private const string QuitMsg = "Are you sure you want to quit?";
    private const string MainMenuMsg = "Are you sure you want to return to the main menu?\nThis will lose unsaved progress.";
    private const string DeleteMsg = "Are you sure you want to delete this save?";
    private string? _confirmMsg;
    private Action? _confirmYes;
    private Action? _confirmNo;
    /// <summary>The built-in confirmation's box, 720x300 in the middle of the game.</summary>
    private XnaRect ConfirmRect => new((W - 720) / 2, (H - 300) / 2, 720, 300);
    private bool _inSplash;
    private bool _splashDone;
    private double _clock;
    private TransitionSpec? _transition;
    private float _transT;
    private float _transLen;
    private Texture2D? _mask;
    private XnaColor[]? _maskData;
    private float[]? _maskLevels;
    private RenderTarget2D? _mix;
    private const int MaskDiv = 4;
    // Keeps the scene only where the mask already in the target is: colour and alpha both times the mask.
    private static readonly BlendState MaskMultiply = new()
    {
        ColorSourceBlend = Blend.DestinationColor, ColorDestinationBlend = Blend.Zero,
        AlphaSourceBlend = Blend.DestinationAlpha, AlphaDestinationBlend = Blend.Zero,
    };
    private bool _captureFrom;
    private string? _focusPath;
    private string? _lastHoverSfx;
    private bool _enterTyped;
    private bool _backTyped;
    private bool _typingNow;
    private InputEvent? _builtinInputFor;
    private float _textCacheScale;
    private bool _screenModal;
    private VnRuntime? _titleRt;
    private bool _wheelUsed;
    private readonly List<string> _pendingThumbs = [];
    private readonly Dictionary<string, Texture2D> _thumbs = [];
    private readonly Dictionary<Texture2D, Texture2D> _silhouettes = [];
    private readonly Dictionary<(string, int), RichText> _nvlCache = [];
    private readonly Dictionary<string, (int Stamp, double Start)> _spriteClocks = [];
    private readonly List<Ghost> _ghosts = [];
    private readonly Dictionary<string, RenderTarget2D> _imageCache = [];
    private Dictionary<string, DrawCmd> _drawn = [];
    private Dictionary<string, DrawCmd> _moveFrom = [];
    private readonly List<RenderTarget2D> _pixel = [];
    private float PixelScale = 1;
    private Matrix _batchMatrix = Matrix.Identity;
    private readonly List<LaidScreen> _laidScreens = [];
    private readonly Dictionary<string, ScreenState> _transientScreens = [];
    // FadingIn: the screen is fading in; otherwise ExitLaid, its last layout, fades out. Duration is the length in seconds.
    private readonly Dictionary<ScreenState, (bool FadingIn, float Elapsed, float Duration, LaidScreen? ExitLaid)> _screenFades = [];
    private readonly HashSet<string> _hoverPaths = [];
    private readonly HashSet<string> _prevHover = [];
    private readonly Dictionary<string, float> _hoverSince = [];
    private readonly Dictionary<string, float> _timers = [];
    private readonly Dictionary<string, float> _scroll = [];
    private readonly Dictionary<string, string> _inputText = [];
    private readonly Dictionary<(Texture2D, int), Texture2D> _glowCache = [];
    private readonly Dictionary<string, RichText> _textCache = [];   // last value per text => avoid layout recalculation
    private readonly HashSet<string> _screenKeys = [];
    private string _typed = "";
    private string _builtinInput = "";
    private readonly Dictionary<string, (bool now, float since, bool fading)> _showIf = [];
    private readonly Dictionary<string, Vector2> _dragOffset = [];
    private readonly Dictionary<string, int> _dragRaise = [];
    private DragState? _drag;
    private int _raiseCounter;
    private static readonly RasterizerState Scissor = new() { ScissorTestEnable = true };
    private RichFor? _sayLayout;
    private int _stopsPassed;
    private float _stopTimer;
    private bool _noWaitFired;

    private Settings _settings = new();
    private int W = 1920;
    private int H = 1080;

    public VnGame(string folder)
    {
        _folder = folder;
        var (winW, winH) = Display.DefaultWindowSize();
        CrashLog.Step($"window {winW}x{winH}");
        _graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = winW,
                                                      PreferredBackBufferHeight = winH };
        IsMouseVisible = true;
        Window.AllowUserResizing = true;
        // A scripted screenshot sequence runs as fast as the machine can draw rather than at the display's rate.
        if (Environment.GetEnvironmentVariable("VN_SCREEN") == "seq")
        {
            IsFixedTimeStep = false;
            _graphics.SynchronizeWithVerticalRetrace = false;
        }
    }

    protected override void LoadContent()
    {
        CrashLog.Step($"graphics ready: {GraphicsDevice.Adapter.Description} " +
                      $"backbuffer {GraphicsDevice.PresentationParameters.BackBufferWidth}x" +
                      $"{GraphicsDevice.PresentationParameters.BackBufferHeight}");
        _batch = new SpriteBatch(GraphicsDevice);
        Window.TextInput += OnTextInput;

        // A way to test the crash-report path itself.
        if (Environment.GetEnvironmentVariable("VN_TEST_CRASH") != null)
            throw new InvalidOperationException("test crash");
        LoadProject();
        CrashLog.Step(_project.Ok ? $"project loaded: {_project.Config.Title} ({W}x{H})"
                                  : $"project has {_project.Errors.Count} error(s)");
        if (_settings.Fullscreen)
            ToggleFullscreen(true);
    }

    private void LoadProject()
    {
        _project = GameProject.Load(_folder);
        // A missing or non-positive size falls back to 1920x1080.
        W = _project.Config.Width > 0 ? _project.Config.Width : 1920;
        H = _project.Config.Height > 0 ? _project.Config.Height : 1080;
        Window.Title = _project.Config.Title;
        WindowIcon.Set(Window, LauncherGame.IconFile(_folder));

        // On the first load these fields are still null, so the calls are conditional.
        _frame?.Dispose();
        _scene?.Dispose();
        _from?.Dispose();
        // The old targets were just disposed. Replacing them here means no field is left holding a
        // disposed target.
        _frame = new RenderTarget2D(GraphicsDevice, 1, 1);
        _scene = new RenderTarget2D(GraphicsDevice, 1, 1);
        _from = new RenderTarget2D(GraphicsDevice, 1, 1);
        // The transition buffers belong to the previous project's size, so they are let go with it.
        _mix?.Dispose();
        _mix = null;
        foreach (RenderTarget2D t in _pixel)
            t.Dispose();
        _pixel.Clear();

        _assets?.Dispose();
        _assets = new GameAssets(GraphicsDevice, _project);
        _audio?.Dispose();
        _audio = MakeMixer();
        _ui = new Ui(_assets);
        _saves = new SaveManager(SaveManager.DefaultFolder(_project.Config.Id));
        // The slot list is shared through static state, so it is pointed at the new save folder,
        // set to page 1 and refreshed.
        FileSlots.Saves = _saves;
        FileSlots.Page = "1";
        FileSlots.Invalidate();
        // Settings live in the save folder, which depends on the project id, so they are read
        // after the save manager exists.
        _settings = Settings.Load(_saves.Folder);
        _errors.Clear();

        if (_project.Ok)
        {
            Translation.Program = _project.Program; // "Save" => "Sauvegarder" when the dialect translates it
            if (_settings.LanguageChosen)
                Translation.Language = _settings.Language;
            // the script's own setting is the default; a language the player chose wins over it
            else Translation.Language = GameDefine("config.language") as string;
        }

        if (!_project.Ok)
        {
            _errors.Add($"{_project.Errors.Count} problem(s) in {_project.Root}:");
            _errors.AddRange(_project.Errors.Select(e => e.Message));
            _mode = Mode.Error;
            return;
        }
        // An automated test run skips the title and the splash and starts the script straight
        // away.
        if (_autotestDir != null)
        {
            StartGame();
            return;
        }
        // The title music starts here only when there is no splash, or the splash declines to
        // start. After a reload during play the mode is not Title and nothing starts.
        if (_mode == Mode.Title && !StartSplash())
            TitleMusic();
    }

    private void StartGame()
    {
        _inSplash = false;
        CrashLog.Step("start game");
        _rt = _project.CreateRuntime(_saves.LoadPersistent());
        ResetScreens();
        // Auto and skip from an earlier game do not carry into a new one.
        _auto = _skip = false;
        _audio.StopAll();
        _mode = Mode.Playing;
        ResetSceneClocks();
        // Starting under Guard means an error in the first lines shows the error screen.
        Guard(() => _rt.Start(_project.Config.Start));
    }

    // A mistake in the script is shown on screen instead of ending the program.
    private void Guard(Func<RuntimeEvent> call)
    {
        try
        {
            SetEvent(call());
        }
        catch (ScriptRuntimeException ex)
        {
            ShowRuntimeError(ex);
        }
    }

    private void ShowRuntimeError(ScriptRuntimeException ex)
    {
        _errors.Clear();
        _errors.Add("The script stopped with an error:");
        _errors.Add(ex.Message);
        _mode = Mode.Error;
    }

    private void SetEvent(RuntimeEvent ev)
    {
        _ev = ev;
        // The Enter that moved the story on is not also typed into an input that comes next.
        _enterTyped = false;
        _reveal = 0;
        _autoTimer = 0;
        StartReveal((ev as SayEvent ?? (ev as MenuEvent)?.Prompt));
        // A pause with no length is stored as -1, which sets it apart from the 0 given to every
        // other event.
        _pauseTimer = ev is PauseEvent pause ? (float)(pause.Seconds ?? -1) : 0;
        // Anything other than a line or a pause, such as a menu, ends skipping.
        if (ev is not (SayEvent or PauseEvent))
            _skip = false;
        // An unseen line ends a skip, unless the player chose to skip that too (and isn't holding Ctrl back).
        if (ev is SayEvent seen && !seen.Seen && !_settings.SkipUnseen
            && !Keyboard.GetState().IsKeyDown(Keys.LeftControl))
            _skip = false;
        // Effects are applied only after skip has been decided for this event, because a
        // transition is dropped while skipping.
        foreach (Effect fx in _rt!.TakeEffects())
            ApplyEffect(fx);
        // A menu choice is autosaved, except during the splash.
        if (ev is MenuEvent && !_inSplash)
            AutoSave();
        // When the script ends, persistent data is written before returning to the title.
        if (ev is EndEvent)
        {
            _inSplash = false;
            _saves.SavePersistent(_rt!.Persistent);
            _mode = Mode.Title;
            TitleMusic();
        }
    }

    private void ApplyEffect(Effect fx)
    {
        switch (fx)
        {
            // Transitions are dropped while skipping and when named "none". Every other effect is
            // applied either way.
            case TransitionEffect transition when !_skip && transition.Name != "none":
                StartTransition(transition.Spec);
                break;
            case HideEffect { Sprite: var gone }:
                OnHidden(gone);
                break;
            case PlayEffect play:
                _audio.Play(play);
                break;
            case StopEffect stop:
                _audio.Stop(stop.Channel, stop.FadeOut);
                break;
            case NotifyEffect n:
                Toast(n.Message);
                break;
            case ChannelVolumeEffect cv:
                _audio.SetVolume(cv.Channel, cv.Volume, cv.Delay);
                break;
            case ScreenShowEffect show:
                ScreenFade(show);
                break;
            case UiActionEffect ui:
                HandleUiAction(ui.Action);
                break;
        }
    }

    /// <summary>
    /// Mute silences every mixer. Mixer names other than music and voice use the sound volume. A
    /// file that is not a project asset resolves to null.
    /// </summary>
    private AudioMixer MakeMixer() => new(
        file => _project.Assets.AudioPath(file) is { } path ? Path.Combine(_project.Root, path) : null, mixer => _settings.Mute ? 0
            : mixer switch { "music" => _settings.MusicVolume, "voice" => _settings.VoiceVolume, _ => _settings.SoundVolume });

    // A sound of the player's own choosing (the game's buttons and page turns) comes on the sound mixer whatever the
    // script has left it set to.
    private void PlaySfx(string file)
    {
        // A sound missing from the project is skipped silently.
        if (_project.Assets.AudioPath(file) == null)
            return;
        _audio.Play(new PlayEffect(new AudioChannel("ui", "sfx", false, true), [file], null, null, false, 1, false));
    }

    private void SyncAudio()
    {
        if (_rt == null) return;
        _audio.Sync(_rt.State.Scene.Channels, name => _rt.Program.Channels.GetValueOrDefault(name));
    }

    private void TitleMusic()
    {
        _audio.StopAll();
        string? music = _project.Config.TitleMusic ?? GameDefine("config.main_menu_music") as string;
        if (music != null && _project.Assets.AudioPath(music) != null)
            _audio.Play(new PlayEffect(new AudioChannel("music", "music", true, false), [music], 1, null, true, 1, false));
    }

    private void Advance()
    {
        // A click first completes the line, then passes each mid-line stop, and only then
        // continues the script.
        if (_ev is SayEvent && _rich != null)
        {
            float limit = RevealLimit();
            if (_reveal < limit)
            {
                _reveal = limit; // first click: the rest of the line, not the next one
                return;
            }
            if (_rich.NextStop(_stopsPassed) != null)
            {
                _stopsPassed++;
                _stopTimer = 0; _autoTimer = 0; // {w}/{p} pause mid-line
                return;
            }
        }
        // Menus and other events do not move on by clicking here.
        if (_ev is SayEvent or PauseEvent)
            Guard(_rt!.Continue);
    }

    private void Rollback()
    {
        if (_rt is { CanRollback: true })
        {
            // Rolling back ends auto and skip so the player stays on the restored line.
            _skip = _auto = false;
            Guard(_rt.Rollback);
            RevealAll();
            SyncAudio();
        }
    }

    // The most recent line, without its text tags, is what a save shows as its caption.
    private string? Preview()
        => _rt?.State.Log.LastOrDefault()?.Text is { } text
            ? TextTags.Strip(text)
            : null;

    private void SaveSlot(string slot)
    {
        if (_rt == null) return;
        _saves.Save(slot, _rt, Preview());
        FileSlots.Invalidate();
        SaveThumbnail(slot);
        _saves.SavePersistent(_rt.Persistent);
        // The toast appears only during play. Saving from a menu screen stays silent.
        if (_mode == Mode.Playing)
            Toast(slot.StartsWith("quick") ? "Quick save complete." : "Saved");
    }

    private void LoadSlot(string slot)
    {
        if (!_saves.Exists(slot)) return;
        // Loading from the title creates a runtime with freshly read persistent data.
        _rt ??= _project.CreateRuntime(_saves.LoadPersistent());
        // A runtime that has never run is started first, and the save then replaces where it
        // stands.
        if (_rt.Current == null)
            _rt.Start(_project.Config.Start);
        _mode = Mode.Playing;
        _skip = _auto = false;
        ResetSceneClocks();
        // A script error raised while loading shows the error screen instead of crashing.
        Guard(() => _saves.Load(slot, _rt));
        SyncAudio();
        RevealAll();
    }

    // The thumbnail is taken from the next finished frame.
    private void SaveThumbnail(string slot) => _pendingThumbs.Add(slot);

    private void MakeThumbnail(string slot)
    {
        // 384x216 is one fifth of 1920x1080 and keeps a 16:9 shape.
        using var thumb = new RenderTarget2D(GraphicsDevice, 384, 216);
        GraphicsDevice.SetRenderTarget(thumb);
        _batch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, default, default, null, default);
        _batch.Draw(_scene, new XnaRect(0, 0, 384, 216), XnaColor.White);
        _batch.End();
        GraphicsDevice.SetRenderTarget(null);
        using var stream = File.Create(_saves.ThumbnailPath(slot));
        thumb.SaveAsPng(stream, 384, 216);
        // The cached texture for the slot is dropped so the new file is read next time it is
        // shown.
        _thumbs.Remove(slot);
    }

    /// <summary>A save slot's screenshot, read from its file the first time it is shown; null when the slot has none.</summary>
    private Texture2D? Thumb(string slot)
    {
        if (_thumbs.TryGetValue(slot, out var cached)) return cached;
        string file = _saves.ThumbnailPath(slot);
        if (!File.Exists(file)) return null;
        return _thumbs[slot] = Texture2D.FromFile(GraphicsDevice, file);
    }

    // -------- screens from the source (displayable, modal, Show / Hide) --------

    private void ResetScreens()
    {
        _transientScreens.Clear();
        _screenFades.Clear();
        _scroll.Clear(); _timers.Clear(); _inputText.Clear(); _hoverSince.Clear();
        _showIf.Clear();     _dragOffset.Clear(); _dragRaise.Clear(); _drag = null;
        _prevHover.Clear(); _hoverPaths.Clear(); _focusPath = null;
        _titleRt = null;
        _laidScreens.Clear();
    }

    private void HotReload()
    {
        ResetScreens();
        foreach (Texture2D t in _glowCache.Values)
            t.Dispose();
        _glowCache.Clear();
        _textCache.Clear();
        // State, program hash and persistent data are taken before LoadProject replaces the
        // project and runtime.
        GameState? state = _rt?.StateForSave();
        string? hash = _rt?.Program.Hash;
        PersistentData? persistent = _rt?.Persistent;
        LoadProject();
        // If the reload fails, LoadProject has already switched to the error screen and the saved
        // state is dropped.
        if (!_project.Ok) return;
        if (state != null)
        {
            _rt = _project.CreateRuntime(persistent);
            // The fresh runtime is started before Restore puts back the old state, checked against
            // the old program's hash.
            _rt.Start(_project.Config.Start);
            _mode = Mode.Playing;
            ResetSceneClocks();
            Guard(() => _rt.Restore(state, hash));
            RevealAll();
            SyncAudio();
        }
        else
            _mode = Mode.Title;

        Toast("Reloaded scripts");
    }

    private void Toast(string text)
    {
        // Shown by the notify screen, which starts over for each message.
        _toast = text;
        _toastT = NotifyTime;
        // Removing the notify screen's state makes it start over for this message.
        _transientScreens.Remove("notify");
    }

    // ---- window plumbing: F11 toggles between a window and fullscreen; every frame is drawn at the script's size
    //      and stretched to fit, so no size depends on the player's screen ----
    private void ToggleFullscreen(bool? on = null)
    {
        _graphics.IsFullScreen = on ?? !_graphics.IsFullScreen;
        if (_graphics.IsFullScreen)
        {
            _graphics.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
            _graphics.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
        }
        else
        {
            // Leaving fullscreen always gives 1280x720, not the size chosen at start-up.
            _graphics.PreferredBackBufferWidth = 1280;
            _graphics.PreferredBackBufferHeight = 720;
        }
        _graphics.ApplyChanges();
        // This flag is what LoadContent reads to reopen in fullscreen.
        _settings.Fullscreen = _graphics.IsFullScreen;
    }

    /// Largest drawing area at the game's ratio that fits in the window, centred.
    private XnaRect Letterbox()
    {
        PresentationParameters p = GraphicsDevice.PresentationParameters;
        // The smaller ratio wins so the whole game fits. For a 1280x1024 window and a 1920x1080
        // game, scale = min(0.667, 0.948) = 0.667.
        float scale = Math.Min((float)p.BackBufferWidth / W, (float)p.BackBufferHeight / H);
        int w = (int)(W * scale);
        int h = (int)(H * scale);
        // Continuing the example, the area is 1280x720 at (0, 152), with bars of 152 pixels above
        // and below.
        return new XnaRect((p.BackBufferWidth - w) / 2, (p.BackBufferHeight - h) / 2, w, h);
    }

    /// Position in the game from a position on the screen (after taking the letterbox into account).
    private Vector2 ToVirtual(Point p)
    {
        XnaRect box = Letterbox();
        // The multiply is done in whole numbers before dividing. With the box above, the screen
        // point (640, 512) maps to (960, 540). Points in the bars map outside 0..W or 0..H.
        return new Vector2((float)((p.X - box.X) * W) / box.Width, (float)((p.Y - box.Y) * H) / box.Height);
    }

    // ---- loop --------

    protected override void Update(GameTime gameTime)
    {
        // Clamping the step to 0.05 s keeps a stalled frame from jumping every timer ahead. A
        // 2-second hitch counts as 0.05 s, so reveals, toasts and transitions resume where they
        // were.
        float dt = _frameDt = Math.Min((float)gameTime.ElapsedGameTime.TotalSeconds, 0.05f);

        // Input is read while the window has focus, or at any time during a scripted or screenshot
        // run.
        bool watch = IsActive || _seq != null || Environment.GetEnvironmentVariable("VN_SCREEN") != null;
        _ui.Update(ToVirtual, watch, Window.ClientBounds.Size);

        _audio.Update(dt);
        if (_toastT > 0)
            _toastT -= dt;
        _clock += dt;
        if (_transition != null) { _transT += dt; if (_transT >= _transLen) _transition = null; }

        // Alt+Enter works the same as F11.
        if (_ui.Pressed(Keys.F11) || (_ui.Down(Keys.LeftAlt) && _ui.Pressed(Keys.Enter)))
            ToggleFullscreen();

        // F5 reloads the scripts
        if (_ui.Pressed(Keys.F5))
            HotReload();

        // Not while typing: a capital D belongs to the field.
        if (!_typingNow && _ui.Down(Keys.LeftShift) && _ui.Pressed(Keys.D))
            _debug = !_debug;

        // a confirmation takes every key so the rest of the game stays put behind it
        if (!ConfirmKeys())
        {
            if (_mode == Mode.Playing && _rt != null)
            {
                UpdatePlaying(dt);
            }
            else if (_ui.Pressed(Keys.Escape) || _ui.RightClicked)
            {
                // Escape and right-click go back out of a menu screen to whatever it was opened over.
                switch (_mode)
                {
                    // Playing only reaches this point without a runtime, and it is left alone, as
                    // are the title and the error screen.
                    case not (Mode.Playing or Mode.Title or Mode.Error): CloseOverlay(); break;
                }
            }
        }
        if (_autotestDir != null)
            Autotest(dt);
        base.Update(gameTime);
    }

    // ---- overlays --------

    private void CloseOverlay()
    {
        // Settings are written to disk only when their screen closes.
        if (_mode == Mode.Settings)
            _settings.Save(_saves.Folder);
        _mode = _back;
    }

    // Open a screen, remembering the game or title under it, so closing goes back to where the player was.
    private void Open(Mode m)
    {
        // already on that screen: nothing to open
        if (m == _mode) return;
        // Only the title or the game is remembered. Opening one menu from another still returns to
        // the game or title underneath, not to the first menu.
        if (_mode is Mode.Title or Mode.Playing)
            _back = _mode;
        _mode = m;
        _logScroll = 0;
        // The menu's screen state is cleared so it opens fresh each time.
        if (MenuScreen() is { } screen)
            _transientScreens.Remove(screen);
    }
}
