using System;
using System.Collections.Generic;
using System.Linq;
using CVNEngine.Project;
using CVNEngine.Runtime;
using CVNEngine.Saves;
using CVNEngine.Script;
using FontStashSharp;
using FontStashSharp.RichText;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace CVNEngine.Player;

// Saving, loading, confirmations and the screens that lay them out.
public sealed partial class VnGame
{
    void AskLoad(string slot)
    {
        if (!_saves.Exists(slot)) return;
        // Asks only during play, where loading replaces the game in progress; from the menu it
        // loads at once.
        if (InGame)
            Confirm(LoadMsg, () => LoadSlot(slot));
        else
            LoadSlot(slot);
    }

    void AskDelete(string slot) => Confirm(DeleteMsg, () =>
    {
        _saves.Delete(slot);
        _thumbs.Remove(slot);
        FileSlots.Invalidate();
    });

    // Only a slot that already holds a save asks before it is written over.
    void AskSave(string slot)
    {
        if (_saves.Exists(slot))
            Confirm(OverwriteMsg, () => SaveSlot(slot));
        else
            SaveSlot(slot);
    }

    void AskMainMenu() => Confirm(MainMenuMsg, GoMainMenu);

    void AskQuit() => Confirm(QuitMsg, Exit);

    // A game is in progress when it is being played, or when a menu was opened over it.
    bool InGame => _rt?.Current != null && !_inSplash
        && (_mode == Mode.Playing || (_mode != Mode.Title && _back == Mode.Playing));

    // The screen whose action asked the question: a script Confirm's answers run against it.
    LaidScreen _confirmCaller = null!;

    bool Confirming => _confirmMsg != null;

    // The player draws the question itself only when the script has no confirm screen.
    bool BuiltinConfirm => Confirming && !HasScreen("confirm");

    void Confirm(string msg, Action yes, Action? no = null)
    {
        _confirmMsg = msg;
        _confirmYes = yes;
        _confirmNo = no;
        // The script's confirm screen starts fresh for each question.
        _transientScreens.Remove("confirm");
    }

    void AnswerConfirm(bool yes)
    {
        Action? answer = yes ? _confirmYes : _confirmNo;
        // Closed before the answer runs, so an answer that asks again opens its own question.
        _confirmMsg = null;
        _confirmYes = _confirmNo = null;
        answer?.Invoke();
    }

    // Quits back to the main menu, taking an automatic save first.
    void GoMainMenu()
    {
        AutoSave();
        if (_rt != null) _saves.SavePersistent(_rt.Persistent);
        _mode = Mode.Title;
        TitleMusic();
    }

    // The save and load grid: six slots of the current page, and the pages under them.
    void DrawSlots(bool save)
    {
        Rectangle area = MenuPage();
        const int cols = 3, rows = 2, gap = 24, captionH = 64;
        float size = Theme.ButtonSize;
        int colW = (area.Width - gap * (cols - 1)) / cols;
        // The picture keeps the 16:9 of the thumbnails and shrinks until two rows and the page
        // links fit.
        int thumbH = Math.Min((colW - 16) * 9 / 16, (area.Height - (int)(size * 2) - gap * (rows - 1)) / rows - captionH - 16);
        int thumbW = thumbH * 16 / 9;
        for (int i = 0; i < cols * rows; i++)
        {
            string slot = FileSlots.Slot(i + 1);
            SaveInfo? info = FileSlots.Info(slot);
            Rectangle cell = new(area.X + i % cols * (colW + gap) + (colW - thumbW - 16) / 2,
                area.Y + i / cols * (thumbH + captionH + 16 + gap), thumbW + 16, thumbH + captionH + 16);
            // An empty slot can be saved into but not loaded from.
            bool hot = (save || info != null) && _ui.Hover(cell);
            _ui.Round(cell, hot ? Theme.SurfaceHover : Theme.Surface, 0.9f);
            Rectangle pic = new(cell.X + 8, cell.Y + 8, thumbW, thumbH);
            if (info != null && Thumb(slot) is { } thumb)
                _batch.Draw(thumb, pic, Color.White);
            else
                _ui.Rect(pic, Theme.Panel);
            if (info == null)
            {
                _ui.TextCentered("Empty Slot", pic, Theme.SmallSize, Theme.Dim);
            }
            else
            {
                _ui.Text(FileSlots.Strftime(info.SavedAt, "%a %b %d, %H:%M"), new Vector2(cell.X + 10, pic.Bottom + 10),
                    Theme.SmallSize - 4, Theme.Dim);
                // The caption is the save's last line, cut to the first line that fits.
                if (info.Preview is { } preview && _ui.Wrap(preview, Theme.SmallSize - 2, cell.Width - 20) is { } wrapped)
                    _ui.Text(wrapped[0] + (wrapped.Count > 1 ? " ..." : ""), new Vector2(cell.X + 10, pic.Bottom + 36),
                        Theme.SmallSize - 2, Theme.Text);
                // Drawn before the cell takes its click, so a click on Delete deletes rather than loads.
                if (_ui.Button(new Rectangle(cell.Right - 88, pic.Bottom + 6, 80, 28), "Delete", ButtonStyle.DangerGhost,
                        size: Theme.SmallSize - 4))
                    AskDelete(slot);
            }
            if (hot && _ui.Clicked && !_ui.ClickUsed)
            {
                _ui.ClickUsed = true;
                if (save) AskSave(slot);
                else AskLoad(slot);
            }
        }

        // The automatic and quick saves have pages of their own; the arrows step from the page shown.
        var pages = new List<(string Label, string? Page)> { ("<", FileSlots.Step(-1, null, false)), ("A", "auto"), ("Q", "quick") };
        for (int p = 1; p <= 9; p++) pages.Add((p.ToString(), p.ToString()));
        pages.Add((">", FileSlots.Step(1, null, false)));
        float x = area.X + (area.Width - pages.Sum(p => _ui.Measure(p.Label, size).X + 30) + 30) / 2;
        foreach (var (label, page) in pages)
        {
            if (_ui.Link(label, x, area.Bottom - size * 1.3f, size, enabled: page != null, selected: page == FileSlots.Page))
                FileSlots.Page = page!;
            x += _ui.Measure(label, size).X + 30;
        }
    }

    void DrawConfirm()
    {
        if (!BuiltinConfirm) return;
        Rectangle box = ConfirmRect;

        // The page preempts the UI, so the screen beneath does not respond.
        _ui.Modal = box;
        _ui.Rect(new Rectangle(0, 0, W, H), Color.Black, 0.55f);
        _ui.Rect(box, Theme.Panel, 0.97f);
        _ui.Border(box, Theme.Dim * 0.4f);
        float y = box.Y + 60;
        foreach (string paragraph in Translation.Str(_confirmMsg!).Split('\n'))
            foreach (string line in _ui.Wrap(paragraph, 28, box.Width - 100))
            {
                _ui.TextCentered(line, new Rectangle(box.X, (int)y, box.Width, 40), 28, Theme.Text);
                y += 42;
            }
        float by = box.Bottom - 80;
        if (_ui.Link("Yes", box.X + box.Width / 2 - 130, by, 30))
        {
            AnswerConfirm(true);
            // Returning stops the No link from also being handled in the same frame.
            return;
        }
        if (_ui.Link("No", box.X + box.Width / 2 + 90, by, 30))
            AnswerConfirm(false);
    }

    // Escape and the right button are the universal cancel.
    bool ConfirmKeys()
    {
        if (!Confirming) return false;
        if (_ui.Pressed(Keys.Escape) || _ui.RightClicked)
            AnswerConfirm(false);
        else if (BuiltinConfirm && _ui.Pressed(Keys.Enter))
            AnswerConfirm(true);
        // While a confirmation is open, key handling ends here for every key, so nothing beneath
        // responds.
        return true;
    }

    // Takes an automatic save, in the "auto" series, disabled with config.has_autosave.
    void AutoSave()
    {
        if (_rt?.Current == null || _inSplash || _autotestDir != null) return;
        // Only an explicit false disables autosaving; a missing or non-boolean define leaves it
        // on.
        if (_rt.Define("config.has_autosave") is bool on && !on) return;
        // The slot count defaults to 6 and is never below 1.
        int slots = _rt.Define("config.autosave_slots") is double d
            ? Math.Max(1, (int)d) : 6;
        try
        {
            _saves.Rotate("auto", slots);
            _saves.Save("auto-1", _rt, Preview());
            SaveThumbnail("auto-1");
            // Rotation renumbers every auto slot, so all of their cached thumbnails are out of
            // date.
            for (int i = 1; i <= slots; i++) _thumbs.Remove($"auto-{i}");
            FileSlots.Invalidate();
        }
        catch (Exception) { }
    }

    // Runs the splashscreen label once, if the script has one.
    bool StartSplash()
    {
        if (_splashDone || _project.Program?.Labels.ContainsKey("splashscreen") != true)
            return false;
        // Set before the label runs so that the splash is never started twice.
        _splashDone = true;
        _inSplash = true;
        _rt = _project.CreateRuntime(_saves.LoadPersistent());
        ResetScreens();
        _mode = Mode.Playing;
        ResetSceneClocks();
        Guard(() => _rt.Start("splashscreen"));
        return true;
    }

    object? GameDefine(string name)
    {
        if (_rt != null) return _rt.Define(name);
        if (_project.Program == null) return null;
        // With no game running, a runtime is built once for the title and then reused for every
        // define.
        if (_titleRt == null)
        {
            _titleRt = _project.CreateRuntime(_saves.LoadPersistent());
            _titleRt.PrepareIdle();
        }
        return _titleRt.Define(name);
    }

    // Typing with no script screen: keys are appended, kept within the length and alphabets.
    void TypeBuiltinInput(InputEvent e)
    {
        if (_builtinInputFor != e)
        {
            _builtinInputFor = e;
            _builtinInput = e.Default;
        }
        string text = _builtinInput;
        // Backspace removes one character before this frame's typing is appended.
        if (_backTyped && text.Length > 0) text = text[..^1];
        foreach (char ch in _typed)
        {
            if (e.Allow != null && !e.Allow.Contains(ch)) continue;
            if (e.Exclude != null && e.Exclude.Contains(ch)) continue;
            // Characters past the length cap are dropped.
            if (e.Length is int cap && text.Length >= cap) break;
            text += ch;
        }
        _builtinInput = text;
        if (_enterTyped)
        {
            // Clearing this makes the next input start again from its own default.
            _builtinInputFor = null;
            Guard(() => _rt!.SubmitInput(text));
        }
    }

    // The question panel of an input with no screen of its own.
    void DrawInputBox(InputEvent e)
    {
        if (_builtinInputFor != e)
        {
            _builtinInputFor = e;
            _builtinInput = e.Default;
        }
        Rectangle box = TextBox;
        if (GuiImg("textbox.png") is { } tex)
        {
            int w = Math.Min(W, tex.Width);
            int h = (int)(tex.Height * (float)w / tex.Width);
            _batch.Draw(tex, new Rectangle((W - w) / 2, H - h, w, h), Color.White);
        }
        else
            _ui.Rect(box, Theme.Panel, Theme.PanelAlpha);
        int x = box.X + (int)(W * 0.17f);
        float ty = box.Y + 28;
        _ui.Text(e.Prompt, new Vector2(x, ty), Theme.TextSize, Theme.Text);
        ty += Theme.TextSize * 1.6f;
        string masked = e.Mask is { Length: > 0 } mask
            ? string.Concat(Enumerable.Repeat(mask, _builtinInput.Length)) : _builtinInput;
        // The caret is on for half a second, then off for half a second.
        _ui.Text(masked + ((int)(Clock * 2) % 2 == 0 ? "|" : ""), new Vector2(x, ty), Theme.TextSize, Theme.Ice);
    }

    // A fading notification near the top of the screen.
    void DrawNotify(string message, float left)
    {
        // `left` is the time remaining: the notice fades in over its first 0.25 s and out over its
        // last 0.5 s. With left 0.25 the alpha is 0.5.
        float alpha = Math.Clamp(Math.Min((NotifyTime - left) / 0.25f, left / 0.5f), 0, 1);
        Vector2 size = _ui.Measure(message, Theme.SmallSize);
        Rectangle box = new(0, 45, (int)size.X + 60, (int)(Theme.SmallSize * 1.5f) + 20);
        _ui.Rect(box, Theme.Panel, Theme.PanelAlpha * alpha);
        _ui.Text(message, new Vector2(30, box.Y + (box.Height - size.Y) / 2), Theme.SmallSize, Theme.Text * alpha);
    }

    // An image's texture, by its loaded name or by the file its image statement names.
    Texture2D? SideTex(string name)
    {
        if (_assets.Image(name) is { } tex) return tex.Texture;
        if (_project.Program?.Images.TryGetValue(name, out ImageStmt? def) == true && def.Value is LiteralExpr { Value: string path })
            return (_assets.ImageByPath(path) ?? _assets.ImageByPath("images/" + path))?.Texture;
        return null;
    }

    // Makes a language current, both for the game and for the GUI's own text.
    void SetLanguage(string lang)
    {
        Translation.Language = lang;
        _settings.Language = lang;
        _settings.LanguageChosen = true;
        _settings.Save(_saves.Folder);
        // Text laid out in the old language is cached, so the caches are emptied.
        _textCache.Clear();
        _nvlCache.Clear();
        _transientScreens.Clear();
    }

    // Column metrics of an NVL entry: the name ends at NvlNameRight, the text follows.
    int NvlNameRight => (int)(W * 0.224f);
    int NvlTextX(string? name) => name != null ? (int)(W * 0.234f) : (int)(W * 0.125f);
    int NvlTextW(string? name) => name != null ? (int)(W * 0.61f) : (int)(W * 0.75f);

    bool NvlMenus => _rt?.Define("menu") is string s && s == "nvl_menu";
    bool InNvl => _ev is SayEvent { Nvl: true } || (_ev is MenuEvent && NvlMenus);

    // An entry's formatted text, laid out like the main dialogue box's. The same entry is drawn
    // again every frame while it remains in the NVL, so the result is cached by text and width.
    RichText NvlRich(LogEntry e)
    {
        // Width is part of the key because an entry with a speaker is laid out narrower.
        var key = (e.Text, NvlTextW(e.Speaker));
        // The whole cache is dropped past 200 entries, which bounds its size.
        if (_nvlCache.Count > 200) _nvlCache.Clear();
        if (!_nvlCache.TryGetValue(key, out var rich))
            _nvlCache[key] = rich = RichText.Layout(e.Text, key.Item2, Theme.TextSize,
                e.Speaker == null ? Theme.Text * 0.9f : Theme.Text, _assets, n => _assets.Image(n)?.Texture, int.MaxValue);
        return rich;
    }

    void DrawNvl(SayEvent? current, MenuEvent? menu)
    {
        Rectangle full = new(0, 0, W, H);
        if (GuiImg("nvl.png") is { } tex)
            _batch.Draw(tex, full, Color.White);
        else
            _ui.Rect(full, Theme.Panel, 0.88f);
        var log = _rt!.State.Nvl;
        int limit = H - 90;
        int menuReserve = menu == null ? 0 : menu.Choices.Count * (int)(Theme.ButtonSize * 1.7f) + 20;

        // Everything that fits, counted from the end back, moves up together once it would not.
        int top = 0;
        float total = log.Sum(NvlEntryHeight) + 22 * Math.Max(0, log.Count - 1);
        // Drops the oldest entries until the rest, together with room for the menu, fits. The last
        // entry is always kept.
        while (top < log.Count - 1 && total > limit - 40 - menuReserve)
        {
            total -= NvlEntryHeight(log[top]) + 22;
            top++;
        }
        float y = 40;
        for (int i = top; i < log.Count; i++)
        {
            LogEntry entry = log[i];
            bool shown = current != null && i == log.Count - 1;
            if (entry.Speaker != null)
            {
                Vector2 size = _ui.Measure(entry.Speaker, Theme.NameSize, bold: true);
                _ui.Text(entry.Speaker, new Vector2(NvlNameRight - size.X, y), Theme.NameSize,
                    ParseColor(entry.Color) ?? Theme.Ice, bold: true);
            }
            // The entry being said uses the live layout so that it reveals at the current reveal
            // position.
            RichText rich = shown && current == _sayLayout?.Say ? _sayLayout.Layout : NvlRich(entry);
            string? link = rich.Draw(_batch, _assets.Pixel, new Vector2(NvlTextX(entry.Speaker), y),
                shown ? _reveal : rich.Length, _ui.Mouse, Theme.Accent);
            if (link != null)
            {
                _ui.AnyHover = true;
                if (_ui.Clicked && !_ui.ClickUsed) { _ui.ClickUsed = true; FollowLink(link); }
            }
            y += NvlEntryHeight(entry) + 22;
        }
        if (menu == null) return;
        y += 10;
        int mx = NvlTextX(null);
        int mw = NvlTextW(null);
        int mh = (int)(Theme.ButtonSize * 1.7f);
        foreach (ChoiceView choice in menu.Choices)
        {
            Rectangle cell = new(mx, (int)y, mw, mh);
            bool hot = _ui.Hover(cell);
            _ui.Text(TextTags.Strip(choice.Text), new Vector2(mx, y + (mh - Theme.ButtonSize * 1.2f) / 2),
                Theme.ButtonSize, hot ? Theme.Accent : Theme.Text);
            if (hot && _ui.Clicked && !_ui.ClickUsed)
            {
                _ui.ClickUsed = true;
                Guard(() => _rt!.Choose(choice.Index));
                // Choosing changes the menu, so the remaining choices are not drawn from the old
                // one.
                return;
            }
            y += mh;
        }
    }
    List<object?> NvlDialogue()
    {
        List<object?> list = new();
        var log = _rt!.State.Nvl;
        for (int i = 0; i < log.Count; i++)
        {
            // While the last entry is being said it gets the plain ids "who" and "what"; the
            // others are numbered by position.
            bool current = i == log.Count - 1 && _ev is SayEvent { Nvl: true };
            list.Add(new Dictionary<string, object?>
            {
                ["who"] = log[i].Speaker,
                ["what"] = log[i].Text,
                ["who_id"] = current ? "who" : $"who_{i}",
                ["what_id"] = current ? "what" : $"what_{i}",
                ["color"] = log[i].Color,
            });
        }
        return list;
    }

    void Begin(SamplerState? sampler = null, BlendState? blend = null)
        => _batch.Begin(blendState: blend, samplerState: sampler ?? SamplerState.LinearClamp, transformMatrix: _batchMatrix);

    // Draws a render target in logical coordinates.
    void Blit(Texture2D t, Vector2 pos, Color c)
        => _batch.Draw(t, pos, null, c, 0, Vector2.Zero, 1f / PixelScale, default, 0);

    // Starts a transition from the current frame to the new one. The old frame is captured
    // at the start of the next frame's work.
    void StartTransition(TransitionSpec spec)
    {
        _transition = spec;
        // The floor keeps progress from dividing by a zero duration.
        _transLen = (float)Math.Max(0.01, spec.Duration);
        _transT = 0;
        // Copies the draw commands as they are now, so later draws do not change what the
        // transition moves from.
        _moveFrom = new Dictionary<string, DrawCmd>(_drawn);
        _maskLevels = null;
        _captureFrom = true;
    }

    void BeginFrameWork()
    {
        if (_captureFrom)
        {
            _captureFrom = false;

            // Copy the old frame and build the mask.
            GraphicsDevice.SetRenderTarget(_from);
            _batch.Begin(effect: null, samplerState: null, blendState: null, depthStencilState: null);
            // _scene still holds the previous frame here, so it must be copied before this frame's
            // drawing replaces it.
            _batch.Draw(_scene, Vector2.Zero, Color.White);
            _batch.End();
            // Time is counted again from the capture, not from the call that requested the
            // transition.
            _transT = 0;
            if (_transition is { Kind: "imagedissolve" or "iris" or "blinds" or "squares" } spec)
            {
                Begin();
                BuildMaskLevels(spec);
                _batch.End();
            }
        }
        foreach (string slot in _pendingThumbs) MakeThumbnail(slot);
        _pendingThumbs.Clear();
        // Later drawing goes to the back buffer unless it picks a target of its own.
        GraphicsDevice.SetRenderTarget(null);
    }

    // The order each mask cell appears in, as a level from 0 to 1: a cell is shown once the
    // transition has reached its level.
    void BuildMaskLevels(TransitionSpec spec)
    {
        int mw = W / MaskDiv; // coarse grid the transition is decided on
        int mh = H / MaskDiv;
        int count = mw * mh;
        float[] levels = new float[count];

        if (spec.Kind == "imagedissolve" && spec.Mask is { } image)
        {
            if (Flatten(image, 0, 0) is { } flat)
            {
                Color[] px = new Color[flat.Tex.Width * flat.Tex.Height];
                flat.Tex.GetData(px);
                for (int y = 0; y < mh; y++)
                    for (int x = 0; x < mw; x++)
                    {
                        // Each grid cell samples the image pixel at the same relative position, so
                        // a mask of any size maps onto the grid.
                        Color c = px[(y * flat.Tex.Height / mh) * flat.Tex.Width + x * flat.Tex.Width / mw];
                        float lum = (c.R * 0.299f + c.G * 0.587f + c.B * 0.114f) / 255;
                        // Bright parts of the mask image get low levels and so appear first;
                        // Reverse makes dark parts appear first.
                        levels[y * mw + x] = spec.Reverse ? lum : 1 - lum;
                    }
                _maskLevels = levels;
                return;
            }
        }
        for (int y = 0; y < mh; y++)
            for (int x = 0; x < mw; x++)
            {
                float nx = (x + 0.5f) / mw;
                float ny = (y + 0.5f) / mh;
                levels[y * mw + x] = spec.Kind switch
                {
                    // Distance from the centre, relative to the half-diagonal.
                    "iris" => Math.Clamp(MathF.Sqrt((nx - 0.5f) * (nx - 0.5f) * W * W +
                        (ny - 0.5f) * (ny - 0.5f) * H * H) / (0.5f * MathF.Sqrt(W * W + H * H)), 0, 1),
                    "blinds" => nx * 12 % 1,
                    _ when ((int)(nx * 16) + (int)(ny * 9)) % 2 == 0 => (nx * 16 % 1 + ny * 9 % 1) / 4,
                    _ => 0.5f + nx * 16 % 1 / 4 + ny * 9 % 1 / 4,
                };
            }
        // An iris closing in shows the outer cells first.
        if (spec.Kind == "iris" && spec.Direction == "in")
            for (int i = 0; i < levels.Length; i++) levels[i] = 1 - levels[i];
        _maskLevels = levels;
    }

    // Updates the mask so that `p` of the cells are visible, with `ramp` as the softness.
    void UpdateMask(float p, float ramp)
    {
        int mw = W / MaskDiv;
        int mh = H / MaskDiv;

        _mask ??= new Texture2D(GraphicsDevice, mw, mh);
        _maskData ??= new Color[mw * mh];
        // The floor keeps the division below from dividing by zero when the ramp is 0.
        float soft = Math.Max(0.001f, ramp);
        // The front overshoots by the softness so that at p = 1 even cells of level 1 reach full
        // alpha. With soft 0.2 and p 0.5, the front is 0.6 and a cell of level 0.5 gets alpha 0.1
        // / 0.2 = 0.5, about 127.
        float front = p * (1 + soft);
        for (int i = 0; i < _maskData.Length; i++)
        {
            byte a = (byte)(Math.Clamp((front - _maskLevels![i]) / soft, 0, 1) * 255);
            _maskData[i] = new Color(a, a, a, a);
        }
        _mask.SetData(_maskData);
    }

    // Draws the old frame with the new frame shown through the mask.
    void DrawMasked()
    {
        // Render targets cannot be switched while the batch is open, so it is closed here and
        // reopened at the end.
        _batch.End();
        _mix ??= new RenderTarget2D(GraphicsDevice, _scene.Width, _scene.Height);
        var previous = GraphicsDevice.GetRenderTargets();
        GraphicsDevice.SetRenderTarget(_mix);
        GraphicsDevice.Clear(Color.Transparent);
        _batch.Begin(effect: null, samplerState: SamplerState.LinearClamp, blendState: null, depthStencilState: null);
        _batch.Draw(_mask, new Rectangle(0, 0, _mix.Width, _mix.Height), Color.White);
        _batch.End();
        // The scene is combined with the mask already in _mix by the MaskMultiply blend state.
        _batch.Begin(effect: null, samplerState: null, blendState: MaskMultiply, depthStencilState: null);
        _batch.Draw(_scene, Vector2.Zero, Color.White);
        _batch.End();
        // The caller's targets are restored before the old frame, and then the masked new frame,
        // are drawn onto them.
        GraphicsDevice.SetRenderTargets(previous);
        Begin();
        Blit(_from, Vector2.Zero, Color.White);
        Blit(_mix, Vector2.Zero, Color.White);
    }

    void DrawPixellated(Texture2D source, int level)
    {
        // Targets are created on demand and each one halves the previous size. With W 1280, level
        // 3 draws at 160 wide. The floor of 1 keeps tiny sizes valid.
        while (_pixel.Count < level)
            _pixel.Add(new RenderTarget2D(GraphicsDevice, Math.Max(1, W >> (_pixel.Count + 1)),
                Math.Max(1, H >> (_pixel.Count + 1))));
        if (level <= 0)
        {
            Blit(source, Vector2.Zero, Color.White);
            return;
        }
        RenderTarget2D target = _pixel[level - 1];
        _batch.End();
        var previous = GraphicsDevice.GetRenderTargets();
        GraphicsDevice.SetRenderTarget(target);
        _batch.Begin(effect: null, samplerState: SamplerState.LinearClamp, blendState: null, depthStencilState: null);
        _batch.Draw(source, new Rectangle(0, 0, target.Width, target.Height), Color.White);
        _batch.End();
        GraphicsDevice.SetRenderTargets(previous);
        // Shrinking with linear sampling and enlarging with point sampling turns each
        // low-resolution pixel into a solid block.
        Begin(SamplerState.PointClamp);
        _batch.Draw(target, new Rectangle(0, 0, W, H), Color.White);
        _batch.End();
        // The batch is reopened with the defaults that callers expect to find.
        Begin();
    }

    static Vector2 Dir(string d) => d switch
    {
        "left" => new(-1, 0),
        "right" => new(1, 0),
        "up" => new(0, -1),
        "down" => new(0, 1),
        _ => new(1, 0),
    };
}
