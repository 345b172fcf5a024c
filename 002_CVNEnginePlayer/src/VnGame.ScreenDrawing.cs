using System.Diagnostics;
using System.Text.Json;
using CVNEngine.Runtime;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CVNEngine.Player;

public sealed partial class VnGame : Microsoft.Xna.Framework.Game
{
    private RichText? _rich => _sayLayout?.Layout;
    private int TextWidth => (int)(W * 0.66f);
    private RichText MakeRich(SayEvent s)
        => RichText.Layout(s.Text,
            s.Nvl ? NvlTextW(s.Name) : TextWidth,
            Theme.TextSize, s.Name == null ? Theme.Text * 0.9f : Theme.Text,
            _assets, name => _assets.Image(name)?.Texture, int.MaxValue);

    private void StartReveal(SayEvent? s)
    {
        _stopsPassed = 0;
        _stopTimer = 0;
        _noWaitFired = false;
        if (s is null) { _sayLayout = null; return; }
        var r = MakeRich(s);
        _sayLayout = new RichFor(s, r);
        if (Environment.GetEnvironmentVariable("VN_TEXT_DEBUG") is not null)
            System.Console.Error.WriteLine($"len={r.Length} stops={r.Stops.Count} :: " +
                string.Join(" | ", r.Pieces.Select(p => $"{p.Start}:{p.Text}@{p.Pos.X:0},{p.Pos.Y:0}")));
        int start = s.ExtendFrom > 0
            ? RichText.VisibleLength(s.Text[..Math.Min(s.ExtendFrom, s.Text.Length)])
            : 0;
        if (r.FastAt > start) start = r.FastAt;        // {fast} is a per-line floor
        _reveal = start;
        // Stops at or before the starting point count as passed, but only when the start is past
        // 0, so a stop at 0 on a fresh line still holds.
        while (_stopsPassed < r.Stops.Count && r.Stops[_stopsPassed].At <= start && start > 0)
            _stopsPassed++;
    }

    private float RevealLimit()
        => _rich is { } l ? l.NextStop(_stopsPassed)?.At ?? l.Length : 0;

    private void UpdateReveal(float dt)
    {
        var l = _rich;
        if (l is null) return;
        float limit = RevealLimit();
        if (_reveal < limit)
        {
            // A speed of zero or below reveals up to the next stop at once.
            if (_settings.TextSpeed <= 0) { _reveal = limit; return; }
            // Cps is indexed per visible character and clamped to its range; an empty list means
            // the player's speed.
            int i = Math.Clamp((int)_reveal, 0, Math.Max(0, l.Cps.Count - 1));
            float speed = l.Cps.Count == 0 ? 0 : l.Cps[i];
            // A positive entry is an absolute rate, a negative one multiplies the player's speed
            // (-2 at a speed of 40 gives 80 cps), and 0 uses the player's speed.
            float cps = speed > 0 ? speed : speed < 0 ? _settings.TextSpeed * -speed : _settings.TextSpeed;
            _reveal = Math.Min(limit, _reveal + dt * cps);
            return;
        }
        var stop = l.NextStop(_stopsPassed);
        // A timed stop passes itself after its seconds. A click stop has no Seconds and waits for
        // RevealAll or an advance, and the no-wait check below needs no stop left, so it stays
        // blocked.
        if (stop?.Seconds is float sec)
        {
            _stopTimer += dt;
            if (_stopTimer >= sec) { _stopsPassed++; _stopTimer = 0; }
            return;
        }
        // No-wait: once the line is fully revealed and no stop is left, a Say
        // that asked for it continues on its own — exactly once.
        if (l.NoWait && l.NextStop(_stopsPassed) is null && !_noWaitFired
            && _ev is SayEvent && _transition is null)
        {
            _noWaitFired = true;
            Guard(_rt.Continue);
        }
    }

    private void RevealAll()
    {
        if (_rich is not { } l) { _reveal = 9999; return; }
        _stopsPassed = l.Stops.Count;
        _reveal = l.Length;             // past every stop, so a {w} after the
                                        // last of it doesn't fire either
    }

    /// <summary>Open {a}, whichever kind of thing it is.</summary>
    private void FollowLink(string target)
    {
        // Only http and https go to the system shell, and a failure there becomes a toast; every
        // other target goes to the story runtime.
        if (target.StartsWith("http://") || target.StartsWith("https://"))
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception) { Toast("Couldn't open the link"); }
            return;
        }
        Guard(() => _rt.Hyperlink(target));
    }

    #region screen language trees

    /// <summary>
    /// Each entry is at least one line tall (1.3 × text size), even when empty.
    /// </summary>
    private float NvlEntryHeight(LogEntry e) => Math.Max(NvlRich(e).Height, Theme.TextSize * 1.3f);

    internal static ScreenAction BareAction(string k)
        => new(k, new List<object>(), new Dictionary<string, object?>());

    /// <summary>Everything the screen language lets a Drag and its Drop see.
    /// A new property is one line here, not one in every place that reads a
    /// rect.</summary>
    private static Dictionary<string, object?> DragProps(Laid l) => new()
    {
        ["drag_name"] = l.N.Get("drag_name"), ["x"] = (double)l.X, ["y"] = (double)l.Y,
        ["w"] = (double)l.W, ["h"] = (double)l.H,
    };

    #endregion

    private void DrawLaid(Laid l, float alpha, Laid? button)
    {
        var n = l.N;
        alpha *= l.Alpha;               // what the screen's animation gave this node
        // Below this alpha nothing visible is drawn; key and timer nodes have no visuals at all.
        if (alpha <= 0.003f || n.Kind is "key" or "timer") return;
        // A button's states carry down to everything under it, so its
        // children draw in the button's hover/selected/insensitive state.
        if (n.Kind is "button" or "imagebutton" or "hotspot" or "drag")
            button = l;
        bool hov = button?.Hover ?? false, sel = button?.Selected ?? false,
            ins = button?.Insensitive ?? false;
        var r = l.Rect;
        DrawBack(Style("background"), r, alpha);
        switch (n.Kind)
        {
            case "add":
                if (n.Args.Count > 0 && (n.Args[0] is ImageSolid or ImageFrame
                    || n.Args[0] is string s && s.StartsWith('#')))
                    DrawBack(n.Args[0], r, alpha);       // a solid, a frame or a "#..." colour fills the rect
                else if (Img(n.Args.Count > 0 ? n.Args[0] : null) is { } simg)
                    DrawImage(simg, l, alpha, n);
                break;
            case "text":
                if (l.Text is not null
                    && l.Text.Draw(_batch, _assets.Pixel, new Vector2(l.X, l.Y), l.TextShown,
                        _ui.Mouse, Theme.Accent, alpha)
                    is string link && l.IsWhat)
                {
                    // A link in a Text: the glyph under the cursor is the hit
                    // target, not the surrounding block. Only answers clicks
                    // when IsWhat.
                    _ui.AnyHover = true;
                    if (_ui.Clicked && !_ui.ClickUsed)
                    { _ui.ClickUsed = true; FollowLink(link); }
                }
                break;
            case "input":
                l.Text?.Draw(_batch, _assets.Pixel, new Vector2(l.X, l.Y), float.MaxValue,
                    _ui.Mouse, Theme.Accent, alpha);
                break;
            case "bar" or "vbar":
                DrawBar(l, alpha);
                break;
            case "drag" when n.Children.Count == 0:
            case "imagebutton":
                var img = Style("idle") ?? n.Get("idle");
                // Later checks win: selected_hover beats selected_idle, which beats insensitive,
                // which beats hover. Each state is taken only when its image resolves, otherwise
                // the earlier choice stays.
                if (hov && n.ForState("hover", true, sel, false) is { } hv && Img(hv) is not null) img = hv;
                if (ins && n.Get("insensitive") is { } ins2 && Img(ins2) is not null) img = ins2;
                if (sel && !hov && n.Get("selected_idle") is { } si && Img(si) is not null) img = si;
                if (sel && hov && n.Get("selected_hover") is { } sh && Img(sh) is not null) img = sh;
                if (Img(img) is not { } simg2) break;
                // button glow: a halo in the image's own shape under it.
                // {glow} replaces what the theme would say for that state.
                if (Style("glow") is { } glowSpec && !(glowSpec is bool b && !b))
                {
                    int gs = n.Screen?.Stamp ?? 0;
                    string hk = $"{gs}:{n.Path}";
                    float since = hov && _hoverSince.TryGetValue(hk, out float s0) ? Clock - s0 : 1;
                    // The hover key includes the screen's stamp, so a screen that is shown again
                    // restarts its grow curve instead of reusing an old hover time; without a
                    // recorded hover, since is 1 and the glow is already full.
                    float grow = hov ? Math.Clamp(since / 0.15f, 0, 1) : 1;     // the 150ms grow curve
                    // The pulse swings between 0.82 and 1.0 at 3.2 rad/s, only while hovered.
                    float pulse = hov ? 0.82f + 0.18f * MathF.Sin(Clock * 3.2f) : 1;
                    var gc = Col(glowSpec as string ?? Style("glow_color")) ?? new Color(255, 226, 150);
                    int gr = (int)Num(Style("glow_size"), 26f);
                    var glow = Glow(simg2, gr, out int ge);
                    if (glow is not null)
                    {
                        // glow.Width * ge is measured in the image's own pixels, so pad is half
                        // the halo's overhang. For example, a 100 px image with a 35 px glow and
                        // ge 4 gives 140 px and a pad of 20, which gsx then scales to the placed
                        // size.
                        float gsx = l.W / simg2.Tex.Width, gsy = l.H / simg2.Tex.Height;
                        float pad = (glow.Width * ge - simg2.Tex.Width) / 2f;
                        var gd = new Rectangle((int)(l.X - pad * gsx), (int)(l.Y - pad * gsy),
                            (int)(glow.Width * ge * gsx), (int)(glow.Height * ge * gsy));
                        _batch.Draw(glow, gd, gc * (alpha * grow * pulse * (gc.A / 255f)));
                    }
                }
                DrawImage(simg2, l, alpha, n);
                // {brightness} adds a second, additive pass of the same image.
                float bri = Num(Style("brightness"), 0f);
                if (bri > 0)
                {
                    // Additive blending needs its own batch, so the current one is flushed and the
                    // default one is restarted afterwards; each brightened image costs two extra
                    // batch flushes.
                    _batch.End();
                    Begin(null, BlendState.Additive);
                    DrawImage(simg2, l, alpha * bri, n);   // the over-bright pass
                    _batch.End();
                    Begin();
                }
                break;
            case "imagemap":
            {
                // Ground idle shows until a hotspot says otherwise; hotspots
                // are drawn with a crop of their state image, scaled to the
                // placed map.
                if ((Img(n.Get("ground")) ?? Img(n.Get("idle"))) is { } ground)
                    _batch.Draw(ground.Tex, r, Color.White * alpha);
                // Hotspots are drawn only here, as crops; the child loop after the switch skips
                // them for an imagemap.
                foreach (var k in l.Kids.Where(k => k.N.Kind == "hotspot"))
                {
                    string? state = k.Insensitive ? "insensitive"
                        : k.Selected ? (k.Hover ? "selected_hover" : "selected_idle")
                        : k.Hover ? "hover" : null;
                    if (state is null || Img(n.Get(state)) is not { } hs) continue;
                    // The hotspot's own rectangle, cropped from its state image
                    // (offsets are relative to the map), over the ground.
                    var src = new Rectangle((int)((k.X - l.X) / l.W * hs.Tex.Width),
                        (int)((k.Y - l.Y) / l.H * hs.Tex.Height),
                        (int)(k.W / l.W * hs.Tex.Width), (int)(k.H / l.H * hs.Tex.Height));
                    _batch.Draw(hs.Tex, k.Rect, src, Color.White * alpha);
                }
                break;
            }
            case "viewport":
                _batch.End();       // the children are clipped to the viewport
                var prev = GraphicsDevice.ScissorRectangle;
                // The scissor works in device pixels while layout rects are in screen units, hence
                // PixelScale; the intersect keeps the clip inside the frame.
                var clip = new Rectangle((int)(r.X * PixelScale), (int)(r.Y * PixelScale),
                    (int)(r.Width * PixelScale), (int)(r.Height * PixelScale));
                GraphicsDevice.ScissorRectangle = Rectangle.Intersect(clip,
                    new Rectangle(0, 0, _frame.Width, _frame.Height));
                _batch.Begin(samplerState: SamplerState.LinearClamp,
                    rasterizerState: Scissor, transformMatrix: _batchMatrix);
                foreach (var k in l.Kids) DrawLaid(k, alpha, button);
                _batch.End();
                // The previous scissor is restored before the shared batch restarts, so nodes
                // drawn after this one are not clipped.
                GraphicsDevice.ScissorRectangle = prev;
                Begin();
                // A vertical scrollbar is drawn over the content; the thumb
                // tracks the offset.
                if (n.Get("scrollbars") is string sc && sc.Contains("vertical")
                    && l.ContentH > l.H)
                {
                    float off = _scroll.GetValueOrDefault(n.Path);
                    // The thumb length is the visible fraction of the content. With H 200 and
                    // ContentH 800 the thumb is 50 tall and travels the remaining 150 as the
                    // offset goes from 0 to 600.
                    float th = l.H * l.H / l.ContentH;
                    float ty = l.Y + (l.H - th) * (off / Math.Max(1, l.ContentH - l.H));
                    _ui.Rect(new Rectangle(r.Right - 6, (int)ty, 4, (int)th),
                        Theme.Dim, 0.6f * alpha);
                }
                DrawBack(Style("foreground"), r, alpha);
                // Returns early because the children have already been drawn inside the clip and
                // the foreground has been drawn over them.
                return;
        }
        if (n.Kind == "imagemap")
            foreach (var k in l.Kids.Where(k => k.N.Kind != "hotspot")) DrawLaid(k, alpha, button);
        else
            foreach (var k in l.Kids) DrawLaid(k, alpha, button);
        DrawBack(Style("foreground"), r, alpha);

        // The pose field that applies to this state once hover, selected
        // and insensitive are accounted for — foreground and background use
        // it too, so a foreground with an 'insensitive' pose only appears in
        // that state.
        object? Style(string key) => n.ForState(key, hov, sel, ins);
    }

    private void DrawImage(ScreenImg img, Laid l, float alpha, UiNode n)
    {
        // zoom/rotate scale and spin about the element's centre — never the
        // rect the layout gave.
        if (l.Zoom == 1 && l.Rotate == 0)
        { _batch.Draw(img.Tex, l.Rect, Color.White * alpha); return; }
        var c = new Vector2(l.X + l.W / 2, l.Y + l.H / 2);
        var scale = new Vector2(l.W / img.Tex.Width * l.Zoom, l.H / img.Tex.Height * l.Zoom);
        _batch.Draw(img.Tex, c, null, Color.White * alpha,
            MathHelper.ToRadians(l.Rotate), new Vector2(img.Tex.Width / 2f, img.Tex.Height / 2f),
            scale, SpriteEffects.None, 0);
    }

    private void DrawBar(Laid l, float alpha)
    {
        var n = l.N;
        var rt = ScreenRuntime();
        object? v = n.Get("value");
        // A Preference(...) value answers straight from the live preference;
        // any other value is read through the runtime, else value/range.
        float frac;
        if (v is ScreenAction { Kind: "Preference" } ac)
            frac = PreferenceBar(ac.Text(0)) ?? 0;
        else if (rt?.ReadBarValue(v) is (double val, double max))
            frac = max == 0 ? 0 : (float)(val / max);
        else
            frac = Num(n.Get("value"), 0) / Math.Max(1e-6f, Num(n.Get("range"), 1f));
        frac = Math.Clamp(frac, 0, 1);
        bool hov = l.Hover;
        var r = l.Rect;
        bool vert = n.Kind == "vbar" || Values.Truthy(n.Get("bar_vertical"));
        if (vert)
        {
            // A vertical bar fills from the bottom up.
            int filled = (int)(r.Height * frac);
            DrawBack(Part("top_bar") ?? "#2d2d2d",
                new Rectangle(r.X, r.Y, r.Width, r.Height - filled), alpha);
            DrawBack(Part("bottom_bar") ?? "#609cd4cc",
                new Rectangle(r.X, r.Bottom - filled, r.Width, filled), alpha);
        }
        else
        {
            int filled = (int)(r.Width * frac);
            DrawBack(Part("left_bar") ?? "#609cd4cc",
                new Rectangle(r.X, r.Y, filled, r.Height), alpha);
            DrawBack(Part("right_bar") ?? "#2d2d2d",
                new Rectangle(r.X + filled, r.Y, r.Width - filled, r.Height), alpha);
            if (Part("thumb") is { } th)
            {
                var tim = Img(th);
                // Without a thumb image the thumb is 8 wide and 10 taller than the bar.
                int thumbW = tim?.Tex.Width ?? 8, thumbH = tim?.Tex.Height ?? r.Height + 10;
                DrawBack(th, new Rectangle(r.X + filled - thumbW / 2, r.Y + r.Height / 2 - thumbH / 2, thumbW, thumbH), alpha);
            }
        }

        // Bar parts follow hover only, never selected or insensitive.
        object? Part(string key) => n.ForState(key, hov, false, false);
    }

    private void ScreenFade(ScreenShowEffect e)
    {
        // While skipping, screens show and hide with no fade.
        if (_skip) return;
        var l = e.Showing ? null : _laidScreens.FirstOrDefault(s =>
            s.State.Stamp == e.Screen.Stamp && s.State.Name == e.Screen.Name);
        // The duration is kept at 0.01 or more. When hiding, the last laid-out copy of the screen
        // is kept with the fade.
        _screenFades[e.Screen] = (e.Showing, 0, (float)Math.Max(0.01, e.Duration), l);
    }

    private sealed record Ghost(SpriteState Sprite, double Start);

    private sealed partial record DrawCmd(Texture2D Tex, Rectangle Src, Vector2 Center, Vector2 Scale,
        float Rotation, float Alpha, SpriteEffects Flip, bool Additive);
}
