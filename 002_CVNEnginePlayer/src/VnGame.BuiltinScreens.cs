using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CVNEngine.Runtime;
using CVNEngine.Script;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace CVNEngine.Player;

/// <summary>
/// The playback client: it pumps a <see cref="VnRuntime"/>, answers each event and renders it.
/// </summary>
public sealed partial class VnGame : Microsoft.Xna.Framework.Game
{
    // --- modes --------------------------------------------------------------

    private void UpdatePlaying(float dt)
    {
        // Text types out only for a spoken line, or for a menu that carries a prompt line.
        if (_ev is SayEvent || _ev is MenuEvent m && m.Prompt != null) UpdateReveal(dt);

        // During the splash, Escape or a right-click goes to the title, and the game menu cannot
        // be opened.
        if (_inSplash)
        {
            if (_ui.Pressed(Keys.Escape) || _ui.RightClicked)
            {
                _inSplash = false;
                _mode = Mode.Title;
                TitleMusic();
                return;
            }
        }
        else if (_ui.Pressed(Keys.Escape) && !ScreenWantsKey("game_menu", "K_ESCAPE") ||
            _ui.RightClicked && !ScreenWantsKey("game_menu", "mouseup_3") && !MouseOverAlternate())
        {
            OpenGameMenu();
            return;
        }

        // While text is being typed, letters belong to the field, so H, Tab and A toggle nothing.
        bool input = (_typingNow || _ev is InputEvent);
        if (!input && _ui.Pressed(Keys.H) && !ScreenWantsKey("hide_windows", "K_h", "h")) _hideBox = !_hideBox;

        // While the box is hidden, a click or Space only brings it back; rollback, skip and
        // advance wait for the next frame.
        if (_hideBox)
        {
            // The click is marked used, or the frame's draw would advance on it too.
            if (_ui.Clicked || _ui.Pressed(Keys.Space)) { _hideBox = false; _ui.ClickUsed = true; }
            return;
        }

        if (!input && _ui.Pressed(Keys.Tab)) _skip = !_skip;
        if (!input && _ui.Pressed(Keys.A)) _auto = !_auto;
        // The return keeps the same frame from also skipping or advancing past the line just
        // rolled back to.
        if ((_ui.Wheel > 0 && !MouseOverScrollable()) || _ui.Pressed(Keys.PageUp)) { Rollback(); return; }

        bool holdingSkipKey = _ui.Down(Keys.LeftControl) || _ui.Down(Keys.RightControl);
        // A transition is never fast-forwarded: skipping waits until it has run out.
        if ((_skip || holdingSkipKey) && _transition == null)
        {
            // At most four steps per frame. Plain skip stops at an unseen line unless SkipUnseen
            // is set; holding Ctrl skips it anyway.
            for (int guard = 0; guard < 4 && _ev is SayEvent s && (s.Seen || _settings.SkipUnseen || holdingSkipKey); guard++)
                Guard(_rt.Continue);
            // A pause is passed over while skipping, whatever its timer.
            if (_ev is PauseEvent) Guard(_rt.Continue);
            return;
        }

        // Only a positive timer counts down; a pause without one waits for input.
        if (_ev is PauseEvent && _pauseTimer > 0)
        {
            _pauseTimer -= dt;
            if (_pauseTimer <= 0) Guard(_rt.Continue);
        }

        // Auto counts once the line has landed, and not while a transition runs.
        if (_auto && _ev is SayEvent say && _rich != null && _reveal >= RevealLimit() && _transition == null)
        {
            _autoTimer += dt;
            // The wait grows with the line: AutoDelay 1.5 and 100 characters give 1.5 + 2.0 = 3.5
            // seconds.
            if (_autoTimer >= _settings.AutoDelay + _rich.Length * 0.02) Advance();
        }

        // ui.screen: the screens in front of the player do what their buttons say.
        // Nothing under them is driven, and a key does not reach the dialogue.
        if (_screenModal || _ev is ScreenEvent) return;

        // Wheel-down advances like Space, unless the pointer is over something that scrolls.
        if (_ui.Pressed(Keys.Space) || _ui.Pressed(Keys.Enter) || _ui.Pressed(Keys.PageDown)
            || (_ui.Wheel < 0 && !MouseOverScrollable())) Advance();
    }

    /// <summary>
    /// Drive the game the way a player would: one shot per event once it has settled,
    /// then the next input, and quit when there is nothing left to drive.
    /// </summary>
    private void Autotest(float dt)
    {
        // A crash must not be a black window waiting on a user: record it and quit.
        if (_mode == Mode.Error)
        {
            Directory.CreateDirectory(_autotestDir);
            File.WriteAllLines(Path.Combine(_autotestDir, "errors.txt"), _errors);
            Exit(); return;
        }
        // Nothing to drive - quit, don't spin.
        if (_mode != Mode.Playing || _rt == null) { Exit(); return; }
        // Nothing is shot or driven while a transition runs.
        if (_transition != null) return;   // one shot per beat, taken after its switch
        // The text is shown whole so the shot holds the full line.
        RevealAll();
        // A new event object (by reference) restarts a 0.3 s settle and asks for a shot.
        if (!ReferenceEquals(_ev, _lastShot)) { _settle = .3f; _lastShot = _ev; _shotPending = true; return; }
        _settle -= dt;
        // Input waits both for the settle time and for Draw to have taken this event's shot.
        if (_settle > 0 || _shotPending) return;

        switch (_ev)
        {
            case MenuEvent menu:
                // The first choice shown is taken.
                Guard(() => menu.Choices.Count > 0 ? _rt.Choose(menu.Choices[0].Index) : _rt.Continue());
                break;
            case MapEvent map:
                Guard(() => _rt.PickArea(map.Areas.First(a => a.Available).Id));
                break;
            case HotspotEvent:
                Guard(_rt.ClickHotspot);
                break;
            case InputEvent:
                // A fixed name is submitted for every input prompt.
                Guard(() => _rt.SubmitInput("Player"));
                break;
            case ScreenEvent:
                // The test does not press screen buttons, so a screen ends the run.
                Exit();
                break;
            // Buy the first item the player can afford and does not own yet, so the
            // buying path is visited too; otherwise leave the shop.
            case ShopEvent s:
                var item = s.Items.FirstOrDefault(i => i.CanAfford && i.Owned == 0);
                // Clearing _lastShot makes the shop with its new money and owned counts settle and
                // be shot again. An item owned once is never picked again, so the shop is
                // eventually left.
                if (item != null) { _rt.ShopBuy(item.Item.Id); _ev = _rt.Current; _lastShot = null; }
                else Guard(_rt.Continue);
                break;
            default:
                Guard(_rt.Continue);
                break;
        }
    }

    private void AutotestShot()
    {
        if (!_shotPending || _autotestDir == null) return;
        _shotPending = false;
        // Files run shot00 to shot59. A request past that quits without saving.
        if (_autotestShots >= 60) { Exit(); return; }
        Directory.CreateDirectory(_autotestDir);
        using var f = File.Create(Path.Combine(_autotestDir, $"shot{_autotestShots++:D2}.png"));
        // This is the composed picture at viewport size, before it is placed in the window.
        _frame.SaveAsPng(f, _frame.Width, _frame.Height);
    }

    /// <summary>
    /// VN_SCREEN=seq: plays the steps of the file VN_SEQ names, one a line, through the Ui's fakes
    /// (points are in game pixels): <c>click X Y</c>, <c>move X Y</c>, <c>down</c>, <c>up</c>,
    /// <c>key Name</c> (an XNA key), <c>wait SECONDS</c>, <c>shot [NAME]</c>. Shots are saved as PNG
    /// beside the steps file; blank lines and lines starting with # are skipped. The game quits after
    /// the last step.
    /// </summary>
    private void ScreenShotHook(GameTime gameTime)
    {
        if (Environment.GetEnvironmentVariable("VN_SCREEN") != "seq") return;
        string file = Environment.GetEnvironmentVariable("VN_SEQ")
            ?? throw new InvalidOperationException("VN_SCREEN=seq needs VN_SEQ, the file of steps to play");
        _seq ??= File.ReadAllLines(file);
        // A wait counts the game's own clock, clamped as Update clamps it, so slow drawing never cuts
        // a transition short.
        if (_seqWait > 0)
        {
            _seqWait -= Math.Min((float)gameTime.ElapsedGameTime.TotalSeconds, 0.05f);
            return;
        }
        // Faked input is read by the next Update and acted on by the Draw after it, so each step
        // waits two frames before the next one runs.
        if (++_hookStep < 2) return;
        while (_seqAt < _seq.Length)
        {
            string[] words = _seq[_seqAt++].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            _hookStep = 0;
            Vector2 Point() => new(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture),
                                   float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture));
            switch (words[0])
            {
                case "click": _ui.FakeClick = Point(); break;
                case "move": _ui.FakeMouse = Point(); break;
                case "down": _ui.FakeDown = true; break;
                case "up": _ui.FakeDown = false; break;
                case "key": _ui.FakeKey = Enum.Parse<Keys>(words[1], true); break;
                case "wait": _seqWait = float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture); break;
                case "shot":
                {
                    string name = words.Length > 1 ? words[1] : $"seq{_seqShots:D2}";
                    _seqShots++;
                    using var f = File.Create(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, name + ".png"));
                    _frame.SaveAsPng(f, _frame.Width, _frame.Height);
                    break;
                }
                default:
                    throw new FormatException($"{file}:{_seqAt}: unknown step '{words[0]}'");
            }
            return;
        }
        Exit();
    }

    /// <summary>
    /// The text box is the bottom 290 game pixels. The quick menu is 48 high, ending 4 above the
    /// bottom.
    /// </summary>
    private Rectangle TextBox => new Rectangle(0, H - 290, W, 290);
    private Rectangle QuickMenu => new Rectangle(0, H - 52, W, 48);

    // --- drawing ------------------------------------------------------------

    protected override void Draw(GameTime gameTime)
    {
        _ui.BeginDraw();
        if (SlowDrawMs > 0) System.Threading.Thread.Sleep(SlowDrawMs);

        // A minimized window must not be asked for a render target.
        var vp = Letterbox();
        // The UI frame and base.Draw still run, so input state moves on while minimized.
        if (vp.Width < 2 || vp.Height < 2) { _ui.EndFrame(); base.Draw(gameTime); return; }
        // One line, the first frame the game's own draw path ran.
        if (!_firstDrawLogged) { _firstDrawLogged = true; CrashLog.Step($"first frame {vp.Width}x{vp.Height}"); }
        // The targets are rebuilt only when the viewport size changes. The mix and pixel textures
        // are dropped along with them.
        if (_frame.Width != vp.Width || _frame.Height != vp.Height)
        {
            Display.Ensure(GraphicsDevice, ref _frame, vp.Width, vp.Height);
            Display.Ensure(GraphicsDevice, ref _scene, vp.Width, vp.Height);
            Display.Ensure(GraphicsDevice, ref _from, vp.Width, vp.Height);
            _mix?.Dispose(); _mix = null;
            foreach (var p in _pixel) p.Dispose();
            _pixel.Clear();
        }
        // The scale one game pixel covers is a property of the current window,
        // not a constant.
        PixelScale = (float)vp.Width / W;
        // With W 1920 and a viewport 1280 wide, one game pixel covers 0.667 window pixels.
        _assets.Scale = PixelScale;
        _batchMatrix = Matrix.CreateScale(PixelScale);
        BeginFrameWork();

        // The scene alone goes into its own target first, so the transition can blend it with the
        // previous one.
        GraphicsDevice.SetRenderTarget(_scene);
        GraphicsDevice.Clear(Color.Black);
        Begin();
        _ui.Batch = _batch;
        DrawScene();
        _batch.End();

        // The whole picture is composed here, and only then scaled to the window.
        GraphicsDevice.SetRenderTarget(_frame);
        GraphicsDevice.Clear(Color.Black);
        Begin();

        // ui.screen builds the screen's own widgets, so it needs the draw context
        // before any of them is asked for.
        PrepareScreens();
        // The built-in confirm takes a centred 720x300 area as the only clickable region.
        _ui.Modal = BuiltinConfirm ? ConfirmRect : null;

        DrawSceneWithTransition();

        switch (_mode)
        {
            case Mode.Title:
                if (HasScreen("main_menu"))
                    DrawScreens();
                else
                    DrawTitle();
                break;
            case Mode.Playing:
                DrawPlaying();
                break;
            // A declared menu screen replaces the built-in save, load, log and settings drawing.
            case Mode.Save: if (MenuScreen() != null) DrawScreens(); else DrawSlots(true); break;
            case Mode.Load: if (MenuScreen() != null) DrawScreens(); else DrawSlots(false); break;
            case Mode.Log: if (MenuScreen() != null) DrawScreens(); else DrawLog(); break;
            case Mode.Settings: if (MenuScreen() != null) DrawScreens(); else DrawSettings(); break;
            case Mode.Bag: DrawBag(); break;
            case Mode.Error: DrawErrors(); break;
        }

        // The confirm, the toast and the debug overlay are drawn after the screens.
        if (Confirming && HasScreen("confirm")) DrawScreens(true);
        DrawConfirm();
        if (_toastT > 0 && _toast != null && !HasScreen("notify")) DrawNotify(_toast, _toastT);
        if (_debug) DrawDebug();

        _batch.End();

        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Clear(Color.Black);
        // Point sampling with the earlier black clear: the bars around the viewport stay black.
        _batch.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, transformMatrix: null);
        _batch.Draw(_frame, vp, Color.White);
        _batch.End();

        // The shot is taken only after the full frame is composed.
        AutotestShot();
        ScreenShotHook(gameTime);
        _ui.EndFrame();
        base.Draw(gameTime);
    }

    private void DrawPlaying()
    {
        if (_rt == null) return;
        if (_hideBox) return;
        // ui.screen is a cover: nothing under it is clickable.
        var modal = _ui.Modal;
        // An empty modal area gives the built-in widgets no hover or click. The previous value
        // comes back before the screens draw, so they keep theirs.
        if (_screenModal) _ui.Modal = Rectangle.Empty;

        // A declared screen replaces the built-in drawing of its part.
        bool sayScreen = HasScreen("say");
        switch (_ev)
        {
            case SayEvent s when s.Nvl:
                if (!HasScreen("nvl")) DrawNvl(s, null);
                break;
            case MenuEvent m when NvlMenus:
                if (!HasScreen("nvl")) DrawNvl(null, m);
                break;
            case SayEvent s:
                if (!sayScreen) DrawTextBox(s, s.Text);
                break;
            case PauseEvent:
            case ScreenEvent:
                // An empty placeholder line keeps the window on screen while it is marked shown.
                if (_rt.State.WindowShown && !sayScreen) DrawTextBox(new SayEvent(null, null, null, "", "", true), "");
                break;
            case MenuEvent m:
                if (m.Prompt != null && !sayScreen) DrawTextBox(m.Prompt, m.Prompt.Text);
                if (!HasScreen("choice")) DrawChoices(m);
                break;
            case InputEvent input:
                if (!HasScreen("input")) DrawInputBox(input);
                break;
            case MapEvent m: DrawMap(m); break;
            case HotspotEvent h: DrawHotspot(h); break;
            case ShopEvent s: DrawShop(s); break;
            case InventoryEvent inv: DrawInventory(inv.Items, inv.Money, true); break;
        }

        // The author overrides the quick menu with a "quick_menu" declaration.
        if (!HasScreen("quick_menu") && !(_ev is ScreenEvent) && !_inSplash && QuickMenuOn) DrawQuickMenu();

        _ui.Modal = modal;
        DrawScreens();

        // A click nothing else used advances, unless a screen covers the dialogue
        // or a transition runs.
        bool advance = _ui.Clicked && !_ui.ClickUsed && !_screenModal && _transition == null
            && _ev is SayEvent or PauseEvent;   // an input line is its box's to confirm: a click in it must not also advance past it
        // This runs after the screens and widgets, so any click they used is already marked in
        // ClickUsed.
        if (advance) Advance();
    }

    private void DrawTextBox(SayEvent s, string text)
    {
        var box = TextBox;
        var png = GuiImg("textbox.png");
        if (png != null)
        {
            // The box image is at most W wide and keeps its aspect, bottom-centred. A 1920x278
            // image with W 1280 becomes 1280x185.
            var w = Math.Min(W, png.Width);
            var h = (int)(png.Height * (float)w / png.Width);
            _batch.Draw(png, new Rectangle((W - w) / 2, H - h, w, h), Color.White);
        }
        else
            _ui.Rect(box, Theme.Panel, Theme.PanelAlpha);

        // The side image goes with the current line only.
        if (ReferenceEquals(s, _ev) || _ev is MenuEvent)
        {
            var side = _rt?.State.SideImage;
            if (side != null)
            {
                var sideTex = SideTex(side);
                if (sideTex != null)
                    _batch.Draw(sideTex, new Rectangle(0, H - sideTex.Height, sideTex.Width, sideTex.Height), Color.White);
            }
        }

        // The text column sits at a fixed share of the width.
        int textInsetX = box.X + (int)(W * 0.17f);
        float y = box.Y + 28;
        if (s.Name != null)
        {
            var nameBox = GuiImg("namebox.png");
            if (nameBox != null)
            {
                var m = _ui.Measure(s.Name, Theme.NameSize, true);
                DrawNineSlice(nameBox, new Rectangle(textInsetX - 24, (int)y - 8, (int)m.X + 48, (int)(Theme.NameSize * 1.45f) + 4), 12, 12, 12, 12, Color.White);
            }
            _ui.Text(s.Name, new Vector2(textInsetX, y), Theme.NameSize, ParseColor(s.Color) ?? Theme.Ice, true);
            y += Theme.NameSize * 1.45f;
        }
        // The markup is laid out once per line and cached, not once per frame.
        var rich = ReferenceEquals(s, _sayLayout?.Say) ? _sayLayout.Layout : MakeRich(s);
        // The current line types out; any other text is shown whole.
        float revealed = ReferenceEquals(s, _ev) || _ev is MenuEvent ? _reveal : rich.Length;
        string link = rich.Draw(_batch, _assets.Pixel, new Vector2(textInsetX, y), revealed, _ui.Mouse, Theme.Accent);
        if (link != null)
        {
            _ui.AnyHover = true;
            // Marking the click used stops it from also advancing the line.
            if (_ui.Clicked && !_ui.ClickUsed) { _ui.ClickUsed = true; FollowLink(link); }
        }
        // Auto mode is marked once the line has landed.
        if (_ev is SayEvent && revealed >= rich.Length && _auto)
            _ui.Text("auto", new Vector2(textInsetX + TextWidth - 50, box.Bottom - 84), Theme.SmallSize - 4, Theme.Dim);
    }

    private static Color? ParseColor(string hex)
    {
        // Only the "#rrggbb" form is read; anything else gives null and the default name colour.
        if (hex == null || hex.Length != 7 || hex[0] != '#') return null;
        try
        {
            return new Color(Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));
        }
        catch (FormatException)
        {
            // A non-hex digit makes Convert.ToByte throw FormatException, read as no colour.
            return null;
        }
    }

    private void DrawChoices(MenuEvent m)
    {
        int width = 900, each = 62, gap = 16;
        // The choices are centred in the space above the text box. Three choices take 3*62 + 2*16
        // = 218; with H 1080 the top is (790 - 218) / 2 = 286.
        int y = (TextBox.Y - (m.Choices.Count * each + (m.Choices.Count - 1) * gap)) / 2;
        foreach (var c in m.Choices)
        {
            var r = new Rectangle((W - width) / 2, y, width, each);
            bool hot = _ui.Hover(r);
            // A missing hover image falls back to the idle one.
            var png = GuiImg(hot ? "button/choice_hover_background.png" : "button/choice_idle_background.png")
                ?? GuiImg("button/choice_idle_background.png");
            if (png != null)
            {
                // Nine-slice, so the corners do not stretch.
                DrawNineSlice(png, r, 16, 16, 16, 16, Color.White);
            }
            else _ui.Round(r, hot ? Theme.SurfaceHover : Theme.Panel, hot ? .95f : .85f);
            _ui.TextCentered(TextTags.Strip(c.Text), r, Theme.ButtonSize, hot ? Theme.Accent : Theme.Text);
            // The return stops drawing the rest of a menu that has just been answered.
            if (hot && _ui.Clicked && !_ui.ClickUsed) { _ui.ClickUsed = true; Guard(() => _rt.Choose(c.Index)); return; }
            y += each + gap;
        }
    }

    // --- map / hotspot: pick the marked region under the cursor --------------

    private void DrawMap(MapEvent m)
    {
        var rect = new Rectangle(0, 0, W, H);
        foreach (var a in m.Areas)
        {
            // Only the first available area under the pointer is lit. The break keeps overlapping
            // areas after it dark.
            if (!a.Available || a.Mask == null) continue;
            if (_assets.ImageByPath(a.Mask) is not { } mask || !mask.Hit(_ui.Mouse, rect)) continue;
            _batch.Draw(Silhouette(mask), rect, Color.White * .35f);
            _ui.Text(a.Name, _ui.Mouse + new Vector2(24f, 24f), Theme.SmallSize, Color.White);
            if (!_ui.Clicked || _ui.ClickUsed) break;
            _ui.ClickUsed = true;
            Guard(() => _rt.PickArea(a.Id));
            return;
        }
    }

    /// <summary>
    /// The region highlight: a white texture carrying the mask's alpha, built once per mask.
    /// </summary>
    private Texture2D Silhouette(LoadedTexture mask)
    {
        var a = mask.Alpha;
        // A mask without alpha data is drawn as it is.
        if (a == null) return mask.Texture;
        if (_silhouettes.TryGetValue(mask.Texture, out var t)) return t;
        var pixels = new Color[a.Length];
        // White scaled by alpha gives premultiplied colour for the alpha blend.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.White * (a[i] / 255f);
        var tex = new Texture2D(GraphicsDevice, mask.Texture.Width, mask.Texture.Height);
        tex.SetData(pixels);
        return _silhouettes[mask.Texture] = tex;
    }

    private void DrawHotspot(HotspotEvent h)
    {
        // The mask file is found from the hotspot id; without it nothing is drawn or clickable.
        var mask = _assets.ImageByPath($"images/hotspots/{h.Id}.png");
        var rect = new Rectangle(0, 0, W, H);
        if (mask != null && mask.Hit(_ui.Mouse, rect))
        {
            _batch.Draw(Silhouette(mask), rect, Color.White * .35f);
            if (h.HoverText != null)
                DrawTextBox(new SayEvent(null, null, null, h.HoverText, "", true), h.HoverText);
            if (_ui.Clicked && !_ui.ClickUsed) { _ui.ClickUsed = true; Guard(_rt.ClickHotspot); }
        }
    }

    // --- shop / inventory ----------------------------------------------------

    private Rectangle PopupPanel(int pw, int ph, string title, string right = null)
    {
        // A plain panel above the text box, with a title and an optional note on the right.
        var r = new Rectangle((W - pw) / 2, (TextBox.Y - ph) / 2, pw, ph);
        _ui.Round(r, Theme.Background, .97f, 8);
        _ui.Text(title, new Vector2(r.X + 40, r.Y + 30), 34f, Theme.Text);
        if (right != null)
            _ui.Text(right, new Vector2(r.Right - 40 - _ui.Measure(right, 24f).X, r.Y + 40), 24f, Theme.Dim);
        _ui.Rect(new Rectangle(r.X + 40, r.Y + 86, pw - 80, 1), Theme.Dim, .2f);
        return r;
    }

    private void DrawShop(ShopEvent shop)
    {
        int pw = 900, rowH = 60;
        // Panel height is 190 plus 60 per row; three items give 370.
        var r = PopupPanel(pw, 190 + shop.Items.Count * rowH, shop.Shop.Title ?? shop.Shop.Id, "Money: " + Values.Display(shop.Money));
        int y = r.Y + 106;
        foreach (var row in shop.Items)
        {
            _ui.Text(row.Item.Name, new Vector2(r.X + 44, y + 12), 26f, Theme.Text);
            _ui.Text(Values.Display(row.Item.Price), new Vector2(r.X + 500, y + 12), 26f, Theme.Dim);
            if (row.Owned > 0) _ui.Text($"have {row.Owned}", new Vector2(r.X + 610, y + 15), 20f, Theme.Dim);
            // An item the player cannot afford shows a disabled Buy link.
            if (_ui.Link("Buy", r.Right - 100, y + 12, 26f, Theme.Ice, enabled: row.CanAfford))
            {
                // Buying keeps the shop open. Re-reading Current shows the new money and counts.
                _rt.ShopBuy(row.Item.Id); _ev = _rt.Current;
                PlaySfx("buy.wav");
            }
            y += rowH;
        }
        if (_ui.Link("Leave", r.Right - 40 - _ui.Measure("Leave", 26f).X, r.Bottom - 60, 26f, Theme.Dim))
            Guard(_rt.Continue);
    }

    private void DrawInventory(System.Collections.Generic.IReadOnlyList<InventoryEntry> items, double money, bool closeAdvances)
    {
        int pw = 900;
        // Room for one row is kept so "Empty." fits: no items give a height of 246.
        var r = PopupPanel(pw, 190 + Math.Max(1, items.Count) * 56, "Bag", "Money: " + Values.Display(money));
        int y = r.Y + 110;
        if (items.Count == 0) _ui.Text("Empty.", new Vector2(r.X + 44, y), 26f, Theme.Dim);
        foreach (var e in items)
        {
            // The count is shown only above one.
            _ui.Text(e.Count > 1 ? $"{e.Item.Name} x{e.Count}" : e.Item.Name, new Vector2(r.X + 44, y), 26f, Theme.Text);
            if (e.Item.Description != null) _ui.Text(e.Item.Description, new Vector2(r.X + 360, y + 4), 21f, Theme.Dim);
            y += 56;
        }
        if (_ui.Link("Close", r.Right - 40 - _ui.Measure("Close", 26f).X, r.Bottom - 60, 26f, Theme.Dim))
        {
            // Shown by the script: closing resumes it. Otherwise it just closes the panel.
            if (closeAdvances) Guard(_rt.Continue);
            else CloseOverlay();
        }
    }

    // The bag opened from a menu, with no inventory or bag screen of the game's own: what is held,
    // as the inventory statement lists it. Opened from the title with no game, it is empty.
    private void DrawBag()
    {
        List<InventoryEntry> entries = _rt == null ? [] : _rt.State.Inventory
            .Where(kv => _rt.Database.Items.ContainsKey(kv.Key))
            .Select(kv => new InventoryEntry(_rt.Database.Items[kv.Key], kv.Value))
            .ToList();
        double money = _rt != null && Values.TryNumber(_rt.State.Vars.GetValueOrDefault("money"), out var m) ? m : 0;
        DrawInventory(entries, money, false);
    }

    // --- built-in screens: drawn where the script declares no screen of that name --------------

    // game.yaml's title_background: a file in the game folder, or the name of an image.
    private Texture2D? TitleBackground()
        => _project.Config.TitleBackground is { } bg
            ? (_assets.ImageByPath(bg) ?? _assets.ImageByPath("images/" + bg) ?? _assets.Image(bg))?.Texture
            : null;

    private void DrawTitle()
    {
        if (TitleBackground() is { } bg)
            _batch.Draw(bg, new Rectangle(0, 0, W, H), Color.White);
        else
            _ui.Rect(new Rectangle(0, 0, W, H), Theme.Background);
        // The game's name and the menu sit in a strip down the left.
        _ui.Rect(new Rectangle(0, 0, NavW, H), Theme.Panel, Theme.PanelAlpha);
        float y = 60;
        foreach (string line in _ui.Wrap(_project.Config.Title, 44, NavW - 100))
        {
            _ui.Text(line, new Vector2(40, y), 44, Theme.Text, true);
            y += 44 * 1.25f;
        }
        _ui.Text(_project.Config.Version, new Vector2(40, y + 6), Theme.SmallSize, Theme.Dim);
        float size = Theme.ButtonSize + 4, step = size * 1.9f;
        y = H / 2f;
        if (_ui.Link("Start", 40, y, size)) StartGame();
        if (_ui.Link("Load", 40, y += step, size)) Open(Mode.Load);
        if (_ui.Link("Preferences", 40, y += step, size)) Open(Mode.Settings);
        if (_ui.Link("Quit", 40, y + step, size)) AskQuit();
    }

    /// <summary>
    /// The page the built-in menus share: the game (or the title) dimmed behind, and links to the
    /// other menus along the top, the open one marked. Returns the area left under the links.
    /// </summary>
    private Rectangle MenuPage()
    {
        if (_back == Mode.Title && TitleBackground() is { } bg)
            _batch.Draw(bg, new Rectangle(0, 0, W, H), Color.White);
        _ui.Rect(new Rectangle(0, 0, W, H), Theme.Background, 0.92f);
        bool game = _back == Mode.Playing;
        float x = 40, size = Theme.ButtonSize;
        bool Tab(string label, bool selected = false)
        {
            bool hit = _ui.Link(label, x, 24, size, selected: selected);
            x += _ui.Measure(label, size).X + 40;
            return hit;
        }
        // Going through the game or title underneath writes the settings when they are left, and
        // keeps Return pointing at what the first menu was opened over.
        void Go(Mode m) { CloseOverlay(); Open(m); }

        if (Tab("Return")) CloseOverlay();
        if (!game && Tab("Start")) StartGame();
        if (game && Tab("History", _mode == Mode.Log)) Go(Mode.Log);
        if (game && Tab("Save", _mode == Mode.Save)) Go(Mode.Save);
        if (Tab("Load", _mode == Mode.Load)) Go(Mode.Load);
        if (Tab("Preferences", _mode == Mode.Settings)) Go(Mode.Settings);
        if (game && Tab("Main Menu")) AskMainMenu();
        if (Tab("Quit")) AskQuit();
        int top = 24 + (int)(size * 1.3f) + 16;
        _ui.Rect(new Rectangle(40, top, W - 80, 1), Theme.Dim, .2f);
        return new Rectangle(40, top + 24, W - 80, H - top - 48);
    }

    // The history: the lines said so far, laid out as the NVL lays them, newest at the bottom.
    private void DrawLog()
    {
        Rectangle area = MenuPage();
        List<LogEntry> log = _rt?.State.Log ?? [];
        if (log.Count == 0)
        {
            _ui.Text("Nothing has been said yet.", new Vector2(area.X, area.Y), Theme.TextSize, Theme.Dim);
            return;
        }
        // _logScroll counts the newest entries scrolled off the bottom: the wheel and the page keys
        // move it an entry at a time.
        if (_ui.Wheel > 0 || _ui.Pressed(Keys.PageUp)) _logScroll++;
        if (_ui.Wheel < 0 || _ui.Pressed(Keys.PageDown)) _logScroll--;
        _logScroll = Math.Clamp(_logScroll, 0, log.Count - 1);
        // The entries that fit are counted upwards from the newest one shown, then drawn downwards.
        int last = log.Count - 1 - _logScroll, first = last;
        float height = NvlEntryHeight(log[last]);
        while (first > 0 && height + 22 + NvlEntryHeight(log[first - 1]) <= area.Height)
            height += 22 + NvlEntryHeight(log[--first]);
        float y = area.Y;
        for (int i = first; i <= last; i++)
        {
            LogEntry entry = log[i];
            if (entry.Speaker != null)
            {
                Vector2 name = _ui.Measure(entry.Speaker, Theme.NameSize, bold: true);
                _ui.Text(entry.Speaker, new Vector2(NvlNameRight - name.X, y), Theme.NameSize,
                    ParseColor(entry.Color) ?? Theme.Ice, bold: true);
            }
            RichText rich = NvlRich(entry);
            rich.Draw(_batch, _assets.Pixel, new Vector2(NvlTextX(entry.Speaker), y), rich.Length, _ui.Mouse, Theme.Accent);
            y += NvlEntryHeight(entry) + 22;
        }
    }

    // The preferences the Preference action knows, as links and bars, and the script's languages.
    private void DrawSettings()
    {
        Rectangle area = MenuPage();
        float size = Theme.ButtonSize, x = area.X + 20, y = area.Y;
        void Heading(string text)
        {
            _ui.Text(text, new Vector2(x, y), Theme.SmallSize, Theme.Dim);
            y += Theme.SmallSize * 1.6f;
        }
        bool Option(string text, bool selected)
        {
            bool hit = _ui.Link(text, x + 4, y, size, selected: selected);
            y += size * 1.5f;
            return hit;
        }

        Heading("Display");
        if (Option("Window", !_graphics.IsFullScreen)) Preference("display", "window");
        if (Option("Fullscreen", _graphics.IsFullScreen)) Preference("display", "fullscreen");
        y += 16;
        Heading("Skip");
        if (Option("Unseen Text", _settings.SkipUnseen)) Preference("skip", _settings.SkipUnseen ? "seen" : "all");
        y += 16;
        Heading("Mute");
        if (Option("Mute All", _settings.Mute)) Preference("all mute", "toggle");

        string[] languages = _project.Program?.Languages.ToArray() ?? [];
        if (languages.Length > 0)
        {
            (x, y) = (area.X + area.Width / 4 + 20, area.Y);
            Heading("Language");
            // Null is the language the script is written in.
            foreach (string? lang in new string?[] { null }.Concat(languages))
                if (Option(lang == null ? "Default" : char.ToUpperInvariant(lang[0]) + lang[1..], Translation.Language == lang))
                    SetLanguage(lang!);
        }

        (x, y) = (area.X + area.Width / 2 + 20, area.Y);
        int barW = Math.Min(600, area.Width / 2 - 60);
        foreach (var (label, name) in new[] { ("Text Speed", "text speed"), ("Auto-Forward Time", "auto-forward time"),
                     ("Music Volume", "music volume"), ("Sound Volume", "sound volume"), ("Voice Volume", "voice volume") })
        {
            Heading(label);
            float was = PreferenceBar(name) ?? 0;
            float now = _ui.Bar(new Rectangle((int)x + 4, (int)y + 4, barW, 10), was);
            // Written to disk when the page closes, as a bar on a script's screen is.
            if (now != was) SetPreferenceValue(name, now);
            y += 52;
        }
    }

    // The errors that stopped the game, with what to do about them.
    private void DrawErrors()
    {
        _ui.Rect(new Rectangle(0, 0, W, H), Theme.Background);
        _ui.Text(_errors.FirstOrDefault() ?? "", new Vector2(50, 50), Theme.TextSize - 6, Theme.Danger, true);
        // The messages are in the mono font, so file names and line numbers read as they are written.
        const float size = 20, line = size * 1.4f;
        List<string> lines = _errors.Skip(1).SelectMany(e => _ui.Wrap(e, size, W - 100, true)).ToList();
        int fit = (int)((H - 200) / line);
        for (int i = 0; i < Math.Min(fit, lines.Count); i++)
            _ui.Mono(lines[i], new Vector2(50, 110 + i * line), size, Theme.Text);
        if (lines.Count > fit)
            _ui.Text($"... and {lines.Count - fit} more line(s)", new Vector2(50, 110 + fit * line), Theme.SmallSize, Theme.Dim);
        _ui.Text("Fix the script, then press F5 to load it again.", new Vector2(50, H - 60), Theme.SmallSize, Theme.Dim);
    }

    // Shift+D: where the script is, what it waits on and the player's mode, in a corner.
    private void DrawDebug()
    {
        var lines = new List<string> { $"mode {_mode}" + (_mode is Mode.Title or Mode.Playing ? "" : $" over {_back}") };
        if (_rt != null)
        {
            int ip = _rt.State.Ip;
            string at = ip >= 0 && ip < _rt.Program.Code.Count ? $" ({_rt.Program.Code[ip].Pos})" : "";
            lines.Add($"at {_rt.State.IpLabel}+{_rt.State.IpOffset}{at}");
            lines.Add($"event {_ev?.GetType().Name ?? "none"}" + (_auto ? ", auto" : "") + (_skip ? ", skip" : ""));
            lines.Add($"calls {_rt.State.CallStack.Count}, screens: {string.Join(" ", _rt.State.Screens.Select(s => s.Name))}");
        }
        const float size = 18, line = size * 1.4f;
        int w = (int)lines.Max(l => _assets.Mono(size).MeasureString(l).X) + 24;
        Rectangle box = new(W - w - 10, 10, w, (int)(lines.Count * line) + 16);
        _ui.Rect(box, Color.Black, 0.75f);
        for (int i = 0; i < lines.Count; i++)
            _ui.Mono(lines[i], new Vector2(box.X + 12, box.Y + 8 + i * line), size, Color.White);
    }

    // The script turns the quick menu off and on with its quick_menu variable.
    private bool QuickMenuOn => _rt != null && Values.Truthy(_rt.State.Vars.GetValueOrDefault("quick_menu"));

    // The bar along the bottom of the text box, with the actions a quick_menu screen would give.
    private void DrawQuickMenu()
    {
        static ScreenAction Act(string kind, params object[] args) => new(kind, args, new Dictionary<string, object>());
        (string Label, ScreenAction Action, bool On)[] items =
        [
            ("Back", Act("Rollback"), false),
            ("History", Act("ShowMenu", "history"), false),
            ("Skip", Act("Skip"), _skip),
            ("Auto", Act("Preference", "auto-forward", "toggle"), _auto),
            ("Save", Act("ShowMenu", "save"), false),
            ("Q.Save", Act("QuickSave"), false),
            ("Q.Load", Act("QuickLoad"), false),
            ("Prefs", Act("ShowMenu", "preferences"), false),
        ];
        float size = Theme.SmallSize, gap = 36;
        float x = (W - items.Sum(i => _ui.Measure(i.Label, size).X + gap) + gap) / 2;
        float y = QuickMenu.Y + (QuickMenu.Height - size * 1.3f) / 2;
        foreach (var (label, action, on) in items)
        {
            if (_ui.Link(label, x, y, size, Theme.Dim, selected: on))
                HandleUiAction(action);
            x += _ui.Measure(label, size).X + gap;
        }
    }
}
