/*
 * Handles per-frame interaction with laid-out script screens and draws them. Bars, text inputs,
 * key bindings and timers read the current input state from _ui and write values back through each
 * screen's runtime. Screen actions run through RunScreenAction, which records the calling screen
 * for later confirm answers. HandleUiAction dispatches built-in menu, save, load and preference
 * actions. Preference values live in _settings, and the key names that screens register are kept
 * in _screenKeys.
 */
using CVNEngine.Runtime;
using CVNEngine.Saves;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Linq;

namespace CVNEngine.Player;

public sealed partial class VnGame
{
    /// <summary>
    /// Adjusts a bar either by keyboard steps or by pointer position; preference bars change
    /// _settings, and any other bar goes through the screen runtime's ReadBarValue and
    /// WriteBarValue.
    /// </summary>
    private void DragBar(Laid bar, LaidScreen s)
    {
        if (_ui.KeyOn(bar.Rect))
        {
            // With keyboard control and no step this frame, nothing changes and the pointer path
            // is skipped too.
            if (_ui.BarStep == 0) return;
            var target = bar.N.Get("value");
            if (target is ScreenAction action && action.Kind == "Preference")
            {
                var p = action.Text(0);
                // Preference bars move 0.05 per step, and an unknown preference counts as 0; for
                // example, music volume 0.5 with BarStep 1 becomes 0.55.
                SetPreferenceValue(p, Math.Clamp((PreferenceBar(action.Text(0)) ?? 0f) + _ui.BarStep * 0.05f, 0f, 1f));
            }
            else if (s.Rt.ReadBarValue(target) is { } cur)
            {
                // Without a "step" option the step is one twentieth of the range; Max 100 gives 5
                // per step.
                var step = bar.N.Get("step") is { } sv && Values.TryNumber(sv, out var st) ? st : cur.Max / 20.0;
                s.Rt.WriteBarValue(target, Math.Clamp(cur.Value + _ui.BarStep * step, 0, cur.Max));
                if (bar.N.Get("changed") is { } ch) RunScreenAction(s, ch);
            }
            return;
        }
        // The pointer only sets the bar while the button is held or on the click frame, and the
        // click is marked as used so nothing else acts on it.
        if (!_ui.MouseDown && !_ui.Clicked) return;
        _ui.ClickUsed = true;
        // Vertical bars are inverted so the top is 1; a pointer a quarter of the way down gives
        // 0.75, and a pointer at the middle of a horizontal bar gives 0.5.
        var f = bar.N.Kind == "vbar" || Values.Truthy(bar.N.Get("bar_vertical"))
            ? 1 - (_ui.Mouse.Y - bar.Y) / bar.H
            : (_ui.Mouse.X - bar.X) / bar.W;
        f = Math.Clamp(f, 0, 1);
        var target2 = bar.N.Get("value");
        if (target2 is ScreenAction a && a.Kind == "Preference")
        {
            var name = a.Text(0);
            SetPreferenceValue(name, f);
            return;
        }
        // The fraction scales to the bar's maximum, so 0.5 of Max 200 writes 100; the "changed"
        // action still runs when the value could not be read.
        if (s.Rt.ReadBarValue(target2) is { } cur2) s.Rt.WriteBarValue(target2, f * cur2.Max);
        if (bar.N.Get("changed") is { } ch2) RunScreenAction(s, ch2);
    }

    /// <summary>
    /// Applies this frame's typed characters, backspace and enter to a text input; backspace
    /// removes one character before any new characters are added.
    /// </summary>
    private void TypeInto(Laid input, LaidScreen s)
    {
        if (_typed.Length == 0 && !_backTyped && !_enterTyped) return;
        var node = input.N;
        var text = InputText(node);
        if (_backTyped && text.Length > 0) text = text[..^1];
        foreach (var ch in _typed)
        {
            // Each character is checked against "allow", then "exclude", and appending stops at
            // "length"; with length "3", text "ab" and typed "cd", the result is "abc".
            var allow = InputOpt(node, "allow"); if (allow is not null && !allow.Contains(ch)) continue;
            var exclude = InputOpt(node, "exclude"); if (exclude is not null && exclude.Contains(ch)) continue;
            var length = InputOpt(node, "length"); if (length is not null && int.TryParse(length, out var max) && text.Length >= max) break;
            text += ch;
        }

        var target = node.Get("value");
        // Inputs without a value target keep their text in _inputText under the node path.
        if (target is not null) s.Rt.WriteInputValue(target, text, node.Screen); else _inputText[node.Path] = text;
        // The "changed" callback runs only when it is a FunctionRef, and it gets the new text as
        // an argument.
        if (node.Get("changed") is FunctionRef changed)
            RunScreenAction(s, new ScreenAction("Function", new List<object> { changed, text }, new Dictionary<string, object>()));

        // Enter on the node with id "input" during an InputEvent submits the text to the main
        // runtime and clears the buffered text; enter on any other input returns the text when the
        // screen's current event is a ScreenEvent.
        if (_enterTyped && node.Id == "input" && _ev is InputEvent)
        {
            _inputText.Remove(node.Path);
            Guard(() => _rt.SubmitInput(text));
        }
        else if (_enterTyped && s.Rt.Current is ScreenEvent)
            RunScreenAction(s, new ScreenAction("Return", new List<object> { text }, new Dictionary<string, object>()));
    }

    /// <summary>
    /// Walks the laid tree recursively: key nodes register their name for ScreenWantsKey and fire
    /// when pressed, and timer nodes add this frame's time and fire once it reaches the delay.
    /// </summary>
    private void KeysAndTimers(Laid l, LaidScreen s)
    {
        var n = l.N;
        if (n.Kind == "key" && n.Args.Count > 0)
        {
            var key = Values.Display(n.Args[0]); _screenKeys.Add(key);
            if (KeyPressed(key)) RunScreenAction(s, n.Get("action"));
        }
        else if (n.Kind == "timer" && n.Args.Count > 0)
        {
            // Timers are keyed by screen stamp and node path, so each timer node with each stamp
            // counts separately.
            var timerKey = s.State.Stamp + ":" + n.Path;
            var elapsed = (_timers.TryGetValue(timerKey, out var seen) ? seen : 0) + _frameDt;
            // A delay that cannot be read defaults to 1.
            var delay = Num(n.Args[0], 1);
            if (elapsed >= delay)
            {
                // A repeating timer keeps the overshoot (delay 1 with elapsed 1.25 leaves 0.25); a
                // one-shot timer is set to negative infinity so it never reaches the delay again.
                elapsed = Values.Truthy(n.Get("repeat")) ? elapsed - delay : float.NegativeInfinity;
                _timers[timerKey] = elapsed;
                RunScreenAction(s, n.Get("action"));
            }
            else _timers[timerKey] = elapsed;
        }
        foreach (var kid in l.Kids) KeysAndTimers(kid, s);
    }

    /// <summary>
    /// Named events map to fixed keys, mouse buttons or wheel directions; any other name loses a
    /// "K_" prefix and is mapped to an XNA Keys name.
    /// </summary>
    private bool KeyPressed(string name)
    {
        switch (name)
        {
            case "game_menu": return _ui.Pressed(Keys.Escape) || _ui.RightClicked;
            case "dismiss": return _ui.Pressed(Keys.Enter) || _ui.Pressed(Keys.Space);
            case "rollback": return _ui.Pressed(Keys.PageUp) || _ui.Wheel > 0;
            case "rollforward": return _ui.Pressed(Keys.PageDown) || _ui.Wheel < 0;
            case "hide_windows": return _ui.Pressed(Keys.H);
            case "mouseup_1": return _ui.Clicked;
            case "mouseup_3": return _ui.RightClicked;
            case "mousedown_4": return _ui.Wheel > 0;
            case "mousedown_5": return _ui.Wheel < 0;
            default:
                var raw = name.StartsWith("K_") ? name[2..] : name;
                // "K_a" becomes "A", "K_5" becomes "D5" and "K_RETURN" becomes "Enter"; names that
                // do not parse as Keys report false.
                var key = raw switch
                {
                    "ESCAPE" => "Escape", "RETURN" or "KP_ENTER" => "Enter", "SPACE" => "Space", "TAB" => "Tab",
                    "BACKSPACE" => "Back", "PAGEUP" => "PageUp", "PAGEDOWN" => "PageDown",
                    "UP" => "Up", "DOWN" => "Down", "LEFT" => "Left", "RIGHT" => "Right",
                    "DELETE" => "Delete", "HOME" => "Home", "END" => "End",
                    _ when raw.Length == 1 && char.IsDigit(raw[0]) => "D" + raw,
                    _ when raw.Length == 1 => raw.ToUpperInvariant(), _ => raw,
                };
                return Enum.TryParse<Keys>(key, true, out var k) && _ui.Pressed(k);
        }
    }

    /// <summary>
    /// True if a key node has registered any of the names, for example for the screen's own
    /// handling of that key.
    /// </summary>
    private bool ScreenWantsKey(params string[] names) => names.Any(_screenKeys.Contains);

    private void RunScreenAction(LaidScreen s, object? action)
    {
        // A null action does nothing.
        if (action is null) return;
        // Hiding "notify" while that screen is shown as a transient only resets _toastT and does
        // not run the action.
        if (action is ScreenAction { Kind: "Hide" } hide && hide.Args.Count > 0 && Values.Display(hide.Args[0]) == "notify" && _transientScreens.ContainsKey("notify"))
        {
            _toastT = 0;
            return;
        }
        // A Confirm this action raises answers against this screen.
        _confirmCaller = s;
        try
        {
            var evt = s.Rt.RunAction(action);
            // An event returned by the main runtime becomes the current event; in every other case
            // the effects queued on the screen's runtime are applied. Script errors are shown
            // instead of being thrown.
            if (ReferenceEquals(s.Rt, _rt) && evt is not null) SetEvent(evt);
            else foreach (var effect in s.Rt.TakeEffects()) ApplyEffect(effect);
        }
        catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); }
    }

    /// <summary>
    /// Looks up images under the "gui/" prefix and returns null when the image or its texture is
    /// missing.
    /// </summary>
    private Texture2D? GuiImg(string name) => _assets.ImageByPath("gui/" + name)?.Texture;

    private void OpenGameMenu()
    {
        // The menu screen comes from the "_game_menu_screen" define and falls back to "save" when
        // it is unset or empty.
        var target = _rt?.Define("_game_menu_screen") is string g && g != "" ? g : "save";
        // Built-in menu names and missing screens open a built-in mode; a missing custom screen
        // opens Save.
        if (target is "save" or "load" or "preferences" or "history"
            || !HasScreen(target))
        {
            HandleUiAction(new ScreenAction("ShowMenu", new List<object> { target is "load" or "preferences" or "history" ? target : "save" }, new Dictionary<string, object>()));
            return;
        }
        try
        {
            // Toggles the screen: if HideScreen reports that nothing was hidden, the screen is
            // shown.
            if (!_rt!.HideScreen(target)) _rt.ShowScreen(target, new List<object>(), new Dictionary<string, object>());
        }
        catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); }
    }

    private void OpenBag()
    {
        // Prefers an "inventory" screen, then "bag"; without either, or without a runtime, the
        // built-in Bag mode opens.
        var target = HasScreen("inventory") ? "inventory" : HasScreen("bag") ? "bag" : null;
        if (target is null || _rt is null) { Open(Mode.Bag); return; }
        try { if (!_rt.HideScreen(target)) _rt.ShowScreen(target, new List<object>(), new Dictionary<string, object>()); }
        catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); }
    }

    /// <summary>
    /// Dispatches built-in actions by Kind, and kinds that are not listed are ignored.
    /// </summary>
    private void HandleUiAction(ScreenAction a)
    {
        switch (a.Kind)
        {
            case "ShowMenu":
                switch (a.Text(0, "save"))
                {
                    case "save": Open(Mode.Save); break;
                    case "load": Open(Mode.Load); break;
                    case "preferences" or "prefs": Open(Mode.Settings); break;
                    case "history": Open(Mode.Log); break;
                    case "inventory" or "bag": OpenBag(); break;
                    default:
                        // Any other name opens a script screen of that name if it exists, and the
                        // remaining arguments are passed to it.
                        if (HasScreen(a.Text(0, "save")) && ScreenRuntime() is { } t)
                            t.ShowScreen(a.Text(0, "save"), a.Args.Skip(1).ToList(), new Dictionary<string, object>());
                        break;
                }
                break;
            case "MainMenu":
                // Skips the prompt only when confirm is explicitly false.
                if (NoConfirm(a)) GoMainMenu();
                else AskMainMenu();
                break;
            case "Quit":
                if (NoConfirm(a)) Exit();
                else AskQuit();
                break;
            case "_confirm_yes": AnswerConfirm(true); break;
            case "_confirm_no": AnswerConfirm(false); break;
            case "Confirm":
            {
                var rt = ScreenRuntime() ?? _rt!;
                // "yes" and "no" come from named options or positions 1 and 2; with no "no"
                // action, declining runs nothing. Both answers run against _confirmCaller as it is
                // set when the answer comes.
                var yes = a.Opt("yes", 1);
                var no = a.Opt("no", 2);
                Confirm(a.Text(0, "Are you sure?"), () => RunScreenAction(_confirmCaller, yes), no is null ? null : () => RunScreenAction(_confirmCaller, no));
                break;
            }
            case "Rollback": Rollback(); break;
            case "Skip": _skip = !_skip; break;
            case "HideInterface": _hideBox = true; break;
            case "QuickSave": SaveSlot("quick-1"); break;
            case "QuickLoad":
                // Without a confirm prompt, loading a missing slot does nothing.
                if (NoConfirm(a)) { if (_saves.Exists("quick-1")) LoadSlot("quick-1"); }
                else AskLoad("quick-1");
                break;
            case "FileSave":
            {
                var slot = FileSlots.SlotFromAction(a);
                if (NoConfirm(a)) SaveSlot(slot);
                else AskSave(slot);
                break;
            }
            case "FileLoad":
            {
                var slot = FileSlots.SlotFromAction(a);
                if (NoConfirm(a)) { if (_saves.Exists(slot)) LoadSlot(slot); }
                else AskLoad(slot);
                break;
            }
            case "FileAction":
            {
                var slot = FileSlots.SlotFromAction(a);
                // Saves while in Save mode and loads in any other mode.
                if (_mode == Mode.Save) { if (NoConfirm(a)) SaveSlot(slot); else AskSave(slot); }
                else { if (NoConfirm(a)) { if (_saves.Exists(slot)) LoadSlot(slot); } else AskLoad(slot); }
                break;
            }
            case "FileDelete":
            {
                var slot = FileSlots.SlotFromAction(a);
                // Deleting also drops the cached thumbnail and invalidates the slot listing.
                if (NoConfirm(a)) { _saves.Delete(slot); _thumbs.Remove(slot); FileSlots.Invalidate(); }
                else AskDelete(slot);
                break;
            }
            case "FilePage":
                FileSlots.Page = a.Text(0, "1");
                break;
            case "FilePageNext":
            case "FilePagePrevious":
                // "max" is optional and numeric, and "wrap" comes from the named option or
                // position 1; the page changes only when Step returns one.
                var max = a.Opt("max", 0) is { } mv && Values.TryNumber(mv, out var mn) ? (int?)mn : null;
                if (FileSlots.Step(a.Kind == "FilePageNext" ? 1 : -1, max, Values.Truthy(a.Opt("wrap", 1))) is { } page)
                    FileSlots.Page = page;
                break;
            case "Start": StartGame(); break;
            case "Return":
                // Return closes the overlay only outside Playing mode.
                if (_mode != Mode.Playing) CloseOverlay();
                break;
            case "Language": SetLanguage(a.Arg(0) as string); break;
            case "OpenURL":
            {
                var url = a.Text(0);
                // Only http and https links are opened, through the shell, and any failure to
                // launch is ignored.
                if (!url.StartsWith("https://") && !url.StartsWith("http://")) break;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { }
                break;
            }
            case "Preference":
                Preference(a.Text(0), a.Arg(1));
                break;
        }
    }

    /// <summary>
    /// Only an explicit boolean false counts; a missing or other value means the prompt is shown.
    /// </summary>
    private static bool NoConfirm(ScreenAction a) => a.Named.TryGetValue("confirm", out var c) && c is false;

    /// <summary>
    /// "enable" and "disable" set a flag and any other value flips it; unknown names with numeric
    /// values go to SetPreferenceValue. Settings are saved after every call.
    /// </summary>
    private void Preference(string name, object? value)
    {
        var show = Values.Display(value);
        switch (name)
        {
            case "auto-forward":
                _auto = show switch { "enable" => true, "disable" => false, _ => !_auto };
                break;
            case "skip":
                // "all" or "seen" sets SkipUnseen without toggling skipping.
                if (show == "all" || show == "seen") _settings.SkipUnseen = show == "all";
                else _skip = show switch { "enable" => true, "disable" => false, _ => !_skip };
                break;
            case "display":
                // Values other than fullscreen or window pass null to ToggleFullscreen.
                ToggleFullscreen(show switch { "fullscreen" => true, "window" => false, _ => (bool?)null });
                break;
            case "all mute" or "mute all":
                _settings.Mute = show switch { "enable" => true, "disable" => false, _ => !_settings.Mute };
                break;
            default:
                if (Values.TryNumber(value, out var number)) SetPreferenceValue(name, (float)number);
                break;
        }
        _settings.Save(_saves.Folder);
    }

    /// <summary>
    /// Takes a 0 to 1 fraction: text speed scales to 0 to 100, and auto-forward time becomes 0.5 +
    /// f * 4, so 0.25 gives 1.5. Unknown names are ignored.
    /// </summary>
    private void SetPreferenceValue(string name, float f)
    {
        switch (name)
        {
            case "music volume": _settings.MusicVolume = f; break;
            case "sound volume": _settings.SoundVolume = f; break;
            case "voice volume": _settings.VoiceVolume = f; break;
            case "text speed": _settings.TextSpeed = (int)Math.Round(f * 100); break;
            case "auto-forward time": _settings.AutoDelay = .5 + f * 4; break;
        }
    }

    /// <summary>
    /// Inverts SetPreferenceValue, so an AutoDelay of 1.5 reads as 0.25; names without a bar give
    /// null.
    /// </summary>
    private float? PreferenceBar(string name) => name switch
    {
        "music volume" => _settings.MusicVolume, "sound volume" => _settings.SoundVolume,
        "voice volume" => _settings.VoiceVolume, "text speed" => _settings.TextSpeed / 100f,
        "auto-forward time" => (float)((_settings.AutoDelay - .5) / 4), _ => null,
    };

    // second pass so modals/confirm draw above everything else
    private void DrawScreens(bool confirmOnly = false)
    {
        foreach (var s in _laidScreens)
        {
            // While a confirm is open, the normal pass skips the confirm screen and the
            // confirmOnly pass draws only that screen; otherwise confirm draws in the normal pass.
            if ((s.State.Name == "confirm" && Confirming) != confirmOnly) continue;
            var fade = s.Fade;
            foreach (var c in s.Root.Kids) DrawLaid(c, fade, null);
        }
    }
}
