/*
 * Draws the player's widgets and turns mouse, keyboard and gamepad state into clicks, hover and
 * keyboard focus, all in virtual coordinates. Update runs first each frame: it reads the devices,
 * merges the gamepad into the keyboard, applies any injected cursor, hold, click or key, and
 * passes the edges to the frame input object. When that object reports a new event frame, the
 * rectangles and bars gathered by the previous draw become the navigation targets, so arrow keys
 * move focus among widgets drawn last frame. Widgets such as Button, Link and Bar draw, register
 * as focusable through Hover and report a click in the same call, with ClickUsed letting only the
 * first taker consume it.
 */
using CVNEngine.Script;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using CVNEngine.Input;
using System.Collections.Generic;
using System.Linq;


namespace CVNEngine.Player;

/// <summary>Immediate-mode UI: Update polls input and moves keyboard focus; widgets draw and hit-test in one call.</summary>
public sealed class Ui
{
    private readonly GameAssets _assets;
    /// <summary>
    /// Must be assigned before any drawing call; every primitive draws through it.
    /// </summary>
    public SpriteBatch Batch { get; set; } = null!;
    /// <summary>
    /// Cursor in virtual coordinates; Update may replace the real position with FakeMouse,
    /// FakeClick or KeyMouse.
    /// </summary>
    public Vector2 Mouse { get; private set; }
    private readonly FrameInput _in = new();
    public bool Clicked => _in.Now.Clicked;
    public bool RightClicked => _in.Now.RightClicked;
    public int Wheel => _in.Now.Wheel;
    public bool MouseDown { get; private set; }
    public bool MousePressed => _in.Now.Pressed;
    /// <summary>
    /// When non-null this stands in for the left button, and press and click are derived from its
    /// own edges against _fakeWasDown.
    /// </summary>
    public bool? FakeDown { get; set; }
    private bool _fakeWasDown;
    /// <summary>
    /// Reset on each new event frame; a widget that takes the click sets it so overlapping widgets
    /// do not both fire.
    /// </summary>
    public bool ClickUsed { get; set; }
    public bool AnyHover { get; set; }
    /// <summary>While set: hover works only for rects inside it.</summary>
    public Rectangle? Modal { get; set; }
    public Ui(GameAssets assets) { _assets = assets; }

    /// <summary>Poll devices; unfocused = no hover or clicks at all. <c>client</c> is the window size in
    /// device pixels: a cursor outside it gets no hover or clicks.</summary>
    public void Update(System.Func<Point, Vector2> toVirtual, bool active = true, Point? client = null)
    {
        var m = Microsoft.Xna.Framework.Input.Mouse.GetState();
        var inClient = client == null || (m.Position.X >= 0 && m.Position.Y >= 0
                                          && m.Position.X < client.Value.X && m.Position.Y < client.Value.Y);
        // Inactive window or cursor outside the client: both current and previous states are
        // rebuilt with all buttons released, so no press or release edge is seen, and the previous
        // wheel value is copied from the current one so the wheel delta is zero.
        if (!active || !inClient)
        {
            m = new MouseState(m.X, m.Y, m.ScrollWheelValue, ButtonState.Released, ButtonState.Released,
                               ButtonState.Released, ButtonState.Released, ButtonState.Released);
            _prev = new MouseState(_prev.X, _prev.Y, m.ScrollWheelValue, ButtonState.Released, ButtonState.Released,
                                   ButtonState.Released, ButtonState.Released, ButtonState.Released);
        }
        // An inactive window reads as no keys held at all, gamepad included.
        _keys = active ? WithGamepad(Keyboard.GetState()) : default;
        // The injected key counts as held for this one Update only, then is cleared.
        if (FakeKey is { } key) { _keys = new KeyboardState(_keys.GetPressedKeys().Append(key).ToArray()); FakeKey = null; }
        // Any real mouse movement or left-button change drops keyboard focus, so the real cursor
        // takes over again.
        if (m.Position != _prev.Position || m.LeftButton != _prev.LeftButton) KeyMouse = null;
        Mouse = toVirtual(m.Position);
        // A click is the release edge, pressed last Update and released now, not the press.
        bool click = m.LeftButton == ButtonState.Released && _prev.LeftButton == ButtonState.Pressed;
        bool rightClick = m.RightButton == ButtonState.Released && _prev.RightButton == ButtonState.Pressed;
        MouseDown = m.LeftButton == ButtonState.Pressed;
        // Sign collapses any wheel movement to -1, 0 or 1, however far it scrolled.
        int dWheel = System.Math.Sign(m.ScrollWheelValue - _prev.ScrollWheelValue);
        bool pressed = m.LeftButton == ButtonState.Pressed && !(_prev.LeftButton == ButtonState.Pressed);
        if (FakeMouse is { } fm) Mouse = fm;
        if (FakeDown is { } fd)
        {  // virtual hold overrides the real button
            MouseDown = fd;
            // Example: FakeDown goes false to true, so this Update reports a press; when it later
            // goes back to false, that Update reports a click.
            pressed = fd && !_fakeWasDown;
            click = !fd && _fakeWasDown;
            _fakeWasDown = fd;
        }
        // The click position also becomes FakeMouse, so the cursor stays there until the caller
        // clears it.
        if (FakeClick is { } fc) { Mouse = fc; FakeMouse = fc; click = true; FakeClick = null; }
        // Only keys down now and not down at the previous Update count, so a held key is not
        // repeated here.
        var newKeys = _keys.GetPressedKeys().Where(k => !_prevKeys.IsKeyDown(k)).Select(k => (int)k);
        if (_in.Poll(click, rightClick, pressed, dWheel, newKeys))
        {  // a fresh event frame: previous frame's focusables become this one's

            LastFocusables.Clear(); LastFocusables.AddRange(_focusables); _focusables.Clear();
            _lastBars.Clear(); _lastBars.AddRange(_bars); _bars.Clear();
            ClickUsed = false;
            AnyHover = false;
        }
        KeyboardFocus();                   // arrows may have moved the cursor: focus moves with it
        // Keyboard focus overrides the real cursor so widgets hover the focused rect, unless a
        // fake cursor is held.
        if (KeyMouse is { } km && FakeMouse == null) Mouse = km;
        _prev = m;
        _prevKeys = _keys;
    }
    public void BeginDraw() { _in.BeginDraw(); }
    public void EndFrame() { _in.EndFrame(); }
    public Vector2? FakeClick { get; set; }   // injects a virtual one-frame click here
    public Keys? FakeKey { get; set; }        // injects a one-frame keystroke
    public Vector2? FakeMouse { get; set; }   // virtual cursor position held while set

    /// <summary>
    /// True only for a key newly pressed in this event frame; Enter reads false while KeyActivated
    /// holds.
    /// </summary>
    public bool Pressed(Keys k) => _in.Now.Keys.Contains((int)k) && !(KeyActivated && k == Keys.Enter);

    /// <summary>
    /// Live held state, including gamepad-mapped keys and an injected key, not limited to the event
    /// frame.
    /// </summary>
    public bool Down(Keys k) => _keys.IsKeyDown(k);

    private KeyboardState _prevKeys, _keys;
    private MouseState _prev;
    private long _repeatAt;
    private Keys? _held;
    private readonly List<Rectangle> _focusables = new();
    public List<Rectangle> LastFocusables { get; } = new();
    /// <summary>
    /// Bars registered this draw with their axis; 'x' steps with Left/Right, any other axis with
    /// Up/Down.
    /// </summary>
    private readonly List<(Rectangle r, char axis)> _bars = new();
    private readonly List<(Rectangle r, char axis)> _lastBars = new();
    public int BarStep { get; private set; }

    /// <summary>
    /// Keyboard focus point, the center of the focused rect; null while the mouse is in control.
    /// </summary>
    public Microsoft.Xna.Framework.Vector2? KeyMouse { get; set; }
    public bool KeyActivated => _in.Now.KeyActivated;
    public void AddFocusable(Rectangle r, char barAxis = ' ')
    {
        // Empty rects and any rect at least 1900 by 1000 are never focus targets.
        if (r.Width <= 0 || r.Height <= 0 || (r.Width >= 1900 && r.Height >= 1000)) return;
        _focusables.Add(r);
        if (barAxis != ' ') _bars.Add((r, barAxis));
    }

    public bool KeyOn(Rectangle r) => KeyMouse is { } p && r.Contains(p);
    private void KeyboardFocus()
    {
        long now = System.Environment.TickCount64;   // held arrows: first press, then ~11/s after 400 ms
        Keys? key = null;
        // A new press arms repeat 400 ms ahead; while that same arrow stays held, it repeats every
        // 90 ms. If several arrows go down in one Update, the last in Up, Down, Left, Right order
        // wins.
        foreach (var k in new[] { Keys.Up, Keys.Down, Keys.Left, Keys.Right })
            if (_keys.IsKeyDown(k) && !_prevKeys.IsKeyDown(k)) { key = k; _held = k; _repeatAt = now + 400; continue; }
            else if (_keys.IsKeyDown(k) && _held == k && now >= _repeatAt) { key = k; _repeatAt = now + 90; }
        // Releasing the held arrow stops its repeat.
        if (_held is { } hk && !_keys.IsKeyDown(hk)) _held = null;
        // Cleared each Update, so a nonzero step is seen for one Update only.
        BarStep = 0;
        // A focus point on a last-frame bar with an arrow along its axis steps the bar instead: Up
        // or Right gives +1, Down or Left -1. The width test rejects the default result of
        // FirstOrDefault when no bar matches.
        if (key is { } kk && KeyMouse is { } bk
            && _lastBars.FirstOrDefault(b => b.r.Contains(bk)) is { r.Width: >0 } bar
            && (bar.axis == 'x' ? kk is Keys.Left or Keys.Right : kk is Keys.Up or Keys.Down))
        { BarStep = kk is Keys.Up or Keys.Right ? 1 : -1; key = null; }   // the bar moves; focus stays
        if (key is { } key2 && LastFocusables.Count > 0)
        {
            var dir = key2 switch { Keys.Up => new Vector2(0, -1), Keys.Down => new Vector2(0, 1),
                                    Keys.Left => new Vector2(-1, 0), _ => new Vector2(1, 0) };
            // Start from keyboard focus, else from the mouse if it is over a focusable, else from
            // nowhere.
            var from = KeyMouse ?? (LastFocusables.Any(r => r.Contains(Mouse)) ? Mouse : default(Vector2?));
            Rectangle? best = null;
            if (from == null)           // nothing focused: arrows land on the first widget, reading order
                best = (key2 is Keys.Up or Keys.Left
                    ? LastFocusables.OrderByDescending(r => r.Y).ThenByDescending(r => r.X)
                    : LastFocusables.OrderBy(r => r.Y).ThenBy(r => r.X)).First();
            else
            {
                float bestScore = float.MaxValue;
                foreach (var r in LastFocusables)
                {
                    // The rect already holding focus is skipped so focus actually leaves it.
                    if (r.Contains(from.Value)) continue;
                    var v = r.Center.ToVector2() - from.Value;
                    float along = Vector2.Dot(v, dir);
                    // A target's center must lie more than 4 pixels ahead along the arrow.
                    if (along <= 4) continue;
                    // favor aligned targets: distance along the arrow plus 2.5x the sideways drift
                    float off = System.Math.Abs(dir.X != 0 ? v.Y : v.X), s = along + off * 2.5f;
                    // Example: Right from (100,100): a center at (300,100) scores 200, one at
                    // (200,160) scores 100 + 60*2.5 = 250, so the aligned one wins.
                    if (s < bestScore) (bestScore, best) = (s, r);
                }
            }
            // With nothing ahead, focus stays where it was.
            if (best is { } b) KeyMouse = b.Center.ToVector2();
        }
        if (KeyMouse is { } km)
        {
            // Enter activates the focused widget: a synthetic click at its center
            if (_keys.IsKeyDown(Keys.Enter) && !_prevKeys.IsKeyDown(Keys.Enter) && !_keys.IsKeyDown(Keys.LeftAlt)
                && LastFocusables.Any(r => r.Contains(km)) && !_lastBars.Any(b => b.r.Contains(km)))
                _in.AddClick(true); // targets only, not bars
        }
    }

    /// <summary>Gamepad rides the keyboard channel: dpad/left stick = arrows, A = Enter, B/Start = Esc,
    /// shoulders = page up/down, right trigger = Ctrl, Y = H. Any controller state error just returns
    /// the keyboard.</summary>
    private static KeyboardState WithGamepad(KeyboardState keys)
    {
        GamePadState pad;
        // A failing read or a disconnected pad leaves the keyboard state as it is.
        try { pad = GamePad.GetState(PlayerIndex.One); } catch { return keys; }
        if (!pad.IsConnected) return keys;
        var extra = new List<Keys>();
        var ls = pad.ThumbSticks.Left;
        // The stick counts past half deflection, so a diagonal can add two arrows at once.
        if (pad.DPad.Up == ButtonState.Pressed || ls.Y > 0.5f) extra.Add(Keys.Up);
        if (pad.DPad.Down == ButtonState.Pressed || ls.Y < -0.5f) extra.Add(Keys.Down);
        if (pad.DPad.Left == ButtonState.Pressed || ls.X < -0.5f) extra.Add(Keys.Left);
        if (pad.DPad.Right == ButtonState.Pressed || ls.X > 0.5f) extra.Add(Keys.Right);
        if (pad.Buttons.A == ButtonState.Pressed) extra.Add(Keys.Enter);
        if (pad.Buttons.B == ButtonState.Pressed || pad.Buttons.Start == ButtonState.Pressed) extra.Add(Keys.Escape);
        if (pad.Buttons.LeftShoulder == ButtonState.Pressed) extra.Add(Keys.PageUp);
        if (pad.Buttons.RightShoulder == ButtonState.Pressed) extra.Add(Keys.PageDown);
        if (pad.Triggers.Right > 0.5f) extra.Add(Keys.LeftControl);
        if (pad.Buttons.Y == ButtonState.Pressed) extra.Add(Keys.H);
        // Distinct keeps a key held on both keyboard and pad listed once.
        return extra.Count == 0 ? keys : new KeyboardState(keys.GetPressedKeys().Concat(extra).Distinct().ToArray());
    }
    public bool Button(Rectangle r, string label, bool enabled = true, float size = 0, bool flat = false)
        => Button(r, label, flat ? ButtonStyle.Secondary : ButtonStyle.Primary, enabled, size);
    public bool Button(Rectangle r, string label, ButtonStyle style, bool enabled = true, float size = 0)
    {
        size = size == 0 ? Theme.ButtonSize : size;
        // Hover is not called when disabled, so a disabled button neither clicks nor becomes a
        // keyboard focus target.
        bool hover = enabled && Hover(r);
        if (hover) AnyHover = true;
        float a = enabled ? 1f : 0.4f;
        Color text = Theme.Text;
        switch (style)
        {
            case ButtonStyle.Primary:
                Round(r, hover ? Theme.AccentHover : Theme.Accent, a); text = Color.White;
                break;
            case ButtonStyle.Secondary:
                Round(r, hover ? Theme.SurfaceHover : Theme.Surface, a);
                break;
            case ButtonStyle.Danger:
                // Danger ignores the enabled alpha while hovered; otherwise 0.88 of it.
                Round(r, Theme.Danger, hover ? 1f : 0.88f * a); text = Color.White;
                break;
            case ButtonStyle.DangerGhost:
                if (hover) Round(r, Theme.Danger, 0.15f);
                text = Theme.Danger;
                break;
            case ButtonStyle.Ghost:
                if (hover) Round(r, Color.White, 0.08f);
                text = hover ? Color.White : Theme.Dim;
                break;
        }
        // Filled styles take bold white text; disabled text is halved in alpha.
        TextCentered(label, r, size, text * (enabled ? 1f : 0.5f), style is ButtonStyle.Primary or ButtonStyle.Danger);
        // True on the release click while hovered, if no earlier widget used this frame's click.
        if (hover && Clicked && !ClickUsed) { ClickUsed = true; return true; }
        return false;
    }

    public bool Link(string text, float x, float y, float size, Color? color = null, bool enabled = true,
                     bool selected = false)
    {
        var w = Measure(text, size);
        // Hit area pads 4 pixels each side of the text and is 1.3 times the size tall.
        var r = new Rectangle((int)x - 4, (int)y, (int)w.X + 8, (int)(size * 1.3f));
        bool hover = enabled && Hover(r);
        if (hover) AnyHover = true;
        // Hover or selected wins over a given color; disabled ignores both.
        Color c = enabled ? (hover || selected ? Theme.Accent : color ?? Theme.Text) : Theme.Dim * 0.5f;
        Text(text, new Vector2(x, y), size, c);
        if (hover && Clicked && !ClickUsed) { ClickUsed = true; return true; }
        return false;
    }

    /// <summary>Draggable 0..1 bar; returns the current value (written by the caller).</summary>
    public float Bar(Rectangle r, float value)
    {
        Rect(r, Theme.Surface);
        // Fill width follows the clamped value: width 200 at 0.25 fills 50 pixels.
        Rect(new Rectangle(r.X, r.Y, (int)(r.Width * System.Math.Clamp(value, 0, 1)), r.Height), Theme.Accent, 0.8f);
        int knob = r.X + (int)(r.Width * System.Math.Clamp(value, 0, 1));
        // A 6-pixel knob, 4 pixels taller above and below, kept inside the right edge.
        Rect(new Rectangle(System.Math.Min(knob, r.Right - 6), r.Y - 4, 6, r.Height + 8), Theme.Accent);
        // The grab area extends 8 pixels sideways and 10 vertically so the thin bar is easy to
        // hit.
        var grab = new Rectangle(r.X - 8, r.Y - 10, r.Width + 16, r.Height + 20);
        AddFocusable(grab, 'x');
        if (KeyOn(grab))                        // focused via arrows: left/right step the value
        { AnyHover = true; return BarStep == 0 ? value : System.Math.Clamp(value + BarStep * 0.05f, 0, 1); }
        if (Hover(grab))
        {
            AnyHover = true;
            // While held, the value tracks the cursor: X 150 over a bar at 100 with width 200
            // gives 0.25; marking the click used stops the release from clicking other widgets.
            if (MouseDown) { ClickUsed = true; return System.Math.Clamp((Mouse.X - r.X) / r.Width, 0, 1); }
        }
        return value;
    }

    /// <summary>Greedy word-wrap to a width for any game font size.</summary>
    public List<string> Wrap(string text, float size, float width, bool mono = false)
    {
        // Lines are measured with the same font the text will be drawn in; the text itself is not
        // translated here.
        var f = mono ? _assets.Mono(size) : _assets.Font(size);
        var lines = new List<string>();
        foreach (string para in text.Split('\n'))
        {
            string cur = "";
            foreach (string word in para.Split(' '))
            {
                string t = cur.Length == 0 ? word : cur + " " + word;
                // A single word wider than the limit still gets its own line and is never split.
                if (f.MeasureString(t).X > width && cur.Length > 0) { lines.Add(cur); cur = word; }
                else cur = t;
            }
            // Each paragraph ends a line, so an empty paragraph yields an empty line: "a\n\nb"
            // gives three lines.
            lines.Add(cur);
        }
        return lines;
    }

    // Primitives ------------------------------------------------------------

    public void Rect(Rectangle r, Color c, float alpha = 1) => Batch.Draw(_assets.Pixel, r, c * alpha);

    /// <summary>Rounded rect: the circle texture cut into four corners around a stretched middle.
    /// radius defaults to Theme.Radius; pass 0 (or small) for sharp corners, large for pill/circle.</summary>
    public void Round(Rectangle r, Color c, float alpha = 1, int radius = -1)
    {
        if (radius < 0) radius = Theme.Radius;
        // Radius is capped at half the shorter side: 40 by 20 with radius 16 becomes 10, a pill.
        radius = System.Math.Min(radius, System.Math.Min(r.Width, r.Height) / 2);
        var col = c * alpha;
        if (radius <= 0) { Batch.Draw(_assets.Pixel, r, col); return; }
        // t is half the circle texture; each corner draws one quadrant of it into a d by d square.
        int t = _assets.Circle.Width / 2, d = radius;
        var tex = _assets.Circle;
        Batch.Draw(tex, new Rectangle(r.X,            r.Y,             d, d), new Rectangle(0, 0, t, t), col);
        Batch.Draw(tex, new Rectangle(r.Right  - d,   r.Y,             d, d), new Rectangle(t, 0, t, t), col);
        Batch.Draw(tex, new Rectangle(r.X,            r.Bottom - d,    d, d), new Rectangle(0, t, t, t), col);
        Batch.Draw(tex, new Rectangle(r.Right  - d,   r.Bottom - d,    d, d), new Rectangle(t, t, t, t), col);
        // Full-height middle column, then the two side strips between the corners.
        Batch.Draw(_assets.Pixel, new Rectangle(r.X + d, r.Y, r.Width - 2 * d, r.Height), col);
        Batch.Draw(_assets.Pixel, new Rectangle(r.X, r.Y + d, d, r.Height - 2 * d), col);
        Batch.Draw(_assets.Pixel, new Rectangle(r.Right - d, r.Y + d, d, r.Height - 2 * d), col);
    }
    /// <summary>
    /// The four strips lie inside r and overlap at the corners.
    /// </summary>
    public void Border(Rectangle r, Color c, int w = 2)
    {
        Rect(new Rectangle(r.X, r.Y, r.Width, w), c);
        Rect(new Rectangle(r.X, r.Bottom - w, r.Width, w), c);
        Rect(new Rectangle(r.X, r.Y, w, r.Height), c);
        Rect(new Rectangle(r.Right - w, r.Y, w, r.Height), c);
    }
    /// <summary>
    /// Text goes through Translation.Str; Mono below draws its text as given.
    /// </summary>
    public void Text(string text, Vector2 pos, float size, Color color, bool bold = false)
        => (bold ? _assets.Bold(size) : _assets.Font(size)).DrawText(Batch, Translation.Str(text), pos, color);
    public void Mono(string text, Vector2 pos, float size, Color color) => _assets.Mono(size).DrawText(Batch, text, pos, color);
    public void TextCentered(string text, Rectangle r, float size, Color color, bool bold = false)
    {
        var f = bold ? _assets.Bold(size) : _assets.Font(size);
        text = Translation.Str(text);
        var m = f.MeasureString(text);
        // Vertical centering assumes a line height of 1.2 times the size.
        f.DrawText(Batch, text, new Vector2(r.X + (r.Width - m.X) / 2f, r.Y + (r.Height - size * 1.2f) / 2f), color);
    }
    /// <summary>
    /// Measures the translated text so widths match what Text draws.
    /// </summary>
    public Vector2 Measure(string text, float size, bool bold = false)
        => (bold ? _assets.Bold(size) : _assets.Font(size)).MeasureString(Translation.Str(text));

    /// <summary>Hover test that also records the rect as focusable for keyboard navigation.</summary>
    public bool Hover(Rectangle r)
    {
        // With a modal set, only rects inside it become focusable, keeping arrow navigation in the
        // modal; hover then needs both the rect and the cursor inside it.
        if (Modal is not Rectangle m || m.Contains(r)) AddFocusable(r);
        if (!r.Contains(Mouse)) return false;
        return Modal is Rectangle mr ? mr.Contains(r) && mr.Contains(Mouse) : true;
    }
}

/// <summary>How <see cref="Ui.Button(Rectangle, string, ButtonStyle, bool, float)"/> paints a button.</summary>
public enum ButtonStyle { Primary, Secondary, Danger, DangerGhost, Ghost }
