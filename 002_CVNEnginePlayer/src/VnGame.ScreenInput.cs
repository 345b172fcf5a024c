using CVNEngine.Runtime;
using CVNEngine.Saves;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CVNEngine.Player;

public sealed partial class VnGame : Microsoft.Xna.Framework.Game
{
    // Shifts every line of a laid-out text inside the given width by the
    // alignment factor (0 = left, 0.5 = centre, 1 = right).
    private static void AlignText(RichText t, float width, float align)
    {
        if (align <= 0 || t.Pieces.Count == 0) return;
        // ToList materialises the groups first, because assigning through the List indexer below
        // would break an enumeration still running over t.Pieces. Pieces sharing a Y form one
        // line; the index is kept because records are replaced, not mutated.
        foreach (var g in t.Pieces.Select((p, i) => (p, i)).GroupBy(x => x.p.Pos.Y).ToList())
        {
            float left = g.Min(x => x.p.Pos.X);
            float lineW = g.Max(x => x.p.Pos.X + x.p.Width()) - left;
            // For width 200, a line spanning 10..110 and align 0.5, dx = (200 - 100) * 0.5 - 10 =
            // 40, so the line starts at 50.
            float dx = (width - lineW) * align - left;
            if (Math.Abs(dx) < 0.5f) continue;
            foreach (var (p, i) in g) t.Pieces[i] = p with { Pos = p.Pos + new Vector2(dx, 0) };
        }
    }

    // A UI image — file path, image references/composites, or a save's
    // screenshot — to a drawable texture.
    private ScreenImg? Img(object? v)
    {
        switch (v)
        {
            case null: return null;
            case string s when s.StartsWith('#'): return null;   // not an image path
            case string s:
                LoadedTexture? g = _assets.ImageByPath(s) ?? _assets.ImageByPath("images/" + s) ?? _assets.Image(s);
                // The retry as an image reference happens only while a runtime exists to resolve
                // it.
                return g == null ? (_rt != null || _titleRt != null ? Img(new ImageRef(s)) : null)
                    : new ScreenImg(g.Texture, g);
            case AutoImage ai: return Img(ai.Path);
            case SaveThumbImage th:                               // a save slot's screenshot
                Texture2D? thumb = Thumb(th.Slot);
                return thumb == null ? null : new ScreenImg(thumb);
            case ImageFile f:                                     // file("path") idle/hover/action
                LoadedTexture? gf = _assets.ImageByPath(f.Path) ?? _assets.ImageByPath("images/" + f.Path);
                return gf == null ? null : new ScreenImg(gf.Texture, gf);
            case ImageValue imgVal:                               // references and composites
            {
                // An image reference that resolves to itself is a plain named
                // image; everything else is flattened to a texture.
                var rt = ScreenRuntime() ?? _rt;
                if (rt == null) return null;
                if (imgVal is ImageRef ivRef && rt.ResolveName(ivRef.Name) is ImageRef img && img.Name == ivRef.Name)
                {
                    LoadedTexture? named = _assets.Image(ivRef.Name);
                    return named == null ? null : new ScreenImg(named.Texture, named);
                }
                var f = Flatten(imgVal, Clock);
                // Flattened images carry no loaded data, so pixel masks cannot apply to them.
                return f == null ? null : new ScreenImg(f.Tex, null, f.Inner);
            }
            default: return null;
        }
    }

    // A background descriptor (renpy.Solid / renpy.Frame, or anything Img can draw).
    private void DrawBack(object? v, Rectangle r, float alpha)
    {
        if (v == null || r.Width <= 0 || r.Height <= 0) return;
        if (Col(v) is { } c) { _ui.Rect(r, c, alpha); return; }
        // ImageSolid: a solid colour; an unparsable colour falls back to black.
        if (v is ImageSolid solid) { _ui.Rect(r, RichText.ParseColor(solid.Color) ?? Color.Black, alpha); return; }
        if (v is ImageFrame f)
        {
            if (Img(f.Image) is not { } fimg) return;
            DrawNineSlice(fimg.Tex, r, (int)f.Left, (int)f.Top, (int)f.Right, (int)f.Bottom, Color.White * alpha);
        }
        else if (Img(v) is { } img)
            _batch.Draw(img.Tex, r, Color.White * alpha);
    }

    // Ren'Py-style nine-slice: corners at their native size, edges and centre stretched.
    private void DrawNineSlice(Texture2D t, Rectangle r, int left, int top, int right, int bottom, Color c)
    {
        int w = t.Width, h = t.Height;
        // Borders are capped at half the texture so opposite slices never overlap in the source:
        // left 40 on a 64 px texture becomes 32.
        left = Math.Min(left, w / 2); right = Math.Min(right, w / 2);
        top = Math.Min(top, h / 2); bottom = Math.Min(bottom, h / 2);
        int[] sx = [0, left, w - right, w], sy = [0, top, h - bottom, h];
        int[] dx = [r.X, r.X + left, r.Right - right, r.Right], dy = [r.Y, r.Y + top, r.Bottom - bottom, r.Bottom];
        for (int yi = 0; yi < 3; yi++)
            for (int xi = 0; xi < 3; xi++)
            {
                var src = new Rectangle(sx[xi], sy[yi], sx[xi + 1] - sx[xi], sy[yi + 1] - sy[yi]);
                var dst = new Rectangle(dx[xi], dy[yi], dx[xi + 1] - dx[xi], dy[yi + 1] - dy[yi]);
                // A zero border gives an empty slice. A destination narrower than left + right
                // gives the middle a non-positive width. Both are skipped rather than drawn
                // inverted.
                if (src.Width > 0 && src.Height > 0 && dst.Width > 0 && dst.Height > 0)
                    _batch.Draw(t, dst, src, c);
            }
    }

    // The image's silhouette as a soft white glow, or null when its pixels
    // can't be read. Built off the alpha channel (downscaled + blurred).
    private Texture2D? Glow(ScreenImg img, int radius, out int div)
    {
        Texture2D t = img.Tex;
        // This is set before the cache lookup because the caller needs div on a cache hit too. For
        // 1280x720, div = 8; anything under 160 px gives 1.
        div = Math.Max(1, Math.Max(t.Width, t.Height) / 160);
        if (_glowCache.TryGetValue((t, radius), out var cached)) return cached;
        // Prepared alpha from load time is used when present; otherwise the
        // texture is read back.
        byte[] a;
        if (img.Loaded?.Alpha is { } prepared) a = prepared;
        else
        {
            var px = new Color[t.Width * t.Height];
            try { t.GetData(px); }
            catch (Exception) { return null; }   // unreadable surface — no halo
            a = px.Select(c => c.A).ToArray();
        }
        // Downsample with a MAX filter so we never lose the ultra-thin points of
        // the hair strands / small antenna that brush density would wash out.
        int pad = Math.Max(2, radius / div + 2);
        // This is ceiling division, so partial cells keep their pixels: width 1281 with div 8
        // gives 161 cells.
        int dw = (t.Width + div - 1) / div, dh = (t.Height + div - 1) / div;
        int gw = dw + pad * 2, gh = dh + pad * 2;
        var grid = new float[gw * gh];
        for (int y = 0; y < t.Height; y++)
            for (int x = 0; x < t.Width; x++)
            {
                int gi = (y / div + pad) * gw + x / div + pad;
                float v = a[y * t.Width + x] / 255f;
                if (v > grid[gi]) grid[gi] = v;
            }
        int br = Math.Max(1, radius / div / 2);
        // Three box-blur passes in each direction approximate a Gaussian. The radius is split
        // across the downscale: radius 32 with div 8 gives br 2.
        for (int pass = 0; pass < 3; pass++) { BoxBlur(grid, gw, gh, br, true); BoxBlur(grid, gw, gh, br, false); }
        var px2 = new Color[gw * gh];
        for (int i = 0; i < px2.Length; i++)
        {
            // The 2.2 gain brightens the faint blurred fringe. Any blurred alpha of about 0.45 or
            // more saturates to full.
            float v = Math.Clamp(grid[i] * 2.2f, 0f, 1f);
            px2[i] = Color.White * v;   // premultiplied
        }
        var tex = new Texture2D(GraphicsDevice, gw, gh);
        tex.SetData(px2);
        _glowCache[(t, radius)] = tex;
        return tex;
    }

    private static void BoxBlur(float[] g, int w, int h, int r, bool horizontal)
    {
        int len = horizontal ? w : h, lines = horizontal ? h : w;
        // Results go to a separate buffer because the running sum still subtracts original values
        // from behind i. Writing in place would subtract already-blurred ones.
        var row = new float[len];
        for (int line = 0; line < lines; line++)
        {
            int Idx(int q) => horizontal ? line * w + q : q * w + line;
            float sum = 0;
            // Samples outside the line count as zero while the divisor stays 2r+1, so edges fade.
            // The grid padding absorbs that.
            for (int q = -r; q <= r; q++) if (q >= 0 && q < len) sum += g[Idx(q)];
            for (int i = 0; i < len; i++)
            {
                row[i] = sum / (2 * r + 1);
                int add = i + r + 1, sub = i - r;
                if (add < len) sum += g[Idx(add)];
                if (sub >= 0) sum -= g[Idx(sub)];
            }
            for (int i = 0; i < len; i++) g[Idx(i)] = row[i];
        }
    }

    private static void Collect(Laid l, List<Laid> into, Rectangle? clip)
    {
        // A near-transparent node hides its whole subtree from input.
        if (l.Alpha <= 0.01f) return;
        // Parents are added before their children, so a reverse walk meets the later-drawn,
        // topmost items first. A leaving node is skipped, but its children are still walked.
        if (!l.N.Leaving && (l.Interactive || l.N.Kind is "mousearea" or "input")) into.Add(l);
        foreach (var k in l.Kids) Collect(k, into, clip);
    }

    // Pixel-exact click/hover regions for image buttons: per-state image +
    // @focus_mask png — the big "m" of a messenger app icon must not leave the
    // empty part of its bounding box hoverable.
    private bool HitTest(Laid l, Vector2 m)
    {
        if (!l.Contains(m)) return false;
        // An imagebutton or drag without children is tested against its idle image.
        if (l.N.Kind is "imagebutton" or "drag" && l.N.Children.Count == 0
            && Values.Truthy(l.N.Get("focus_mask")))
        {
            var tex = Img(l.N.ForState("idle", false, l.Selected, l.Insensitive) ?? l.N.Get("idle"));
            // Hit coordinates are 0..1 fractions of the laid box. An image with no loaded pixel
            // data, such as a flattened composite, counts as a hit everywhere.
            return tex?.Loaded == null || tex.Loaded.HitUv((m.X - l.X) / l.W, (m.Y - l.Y) / l.H);
        }
        // imagemap/hotspot: the hotspot uses the map's hover image as its
        // focus mask, unless the map sets alpha False.
        if (l.N.Kind == "hotspot" && _laidScreens.Count > 0)
        {
            var parent = FindParent(l);
            // Only an explicit False disables the mask; an unset alpha keeps it. The hover image
            // covers the whole map, so coordinates are taken relative to the parent.
            if (parent != null && parent.N.Get("alpha") is not false
                && Img(parent.N.Get("hover")) is { Loaded: { } hoverMask })
                return hoverMask.HitUv((m.X - parent.X) / parent.W, (m.Y - parent.Y) / parent.H);
        }
        if (Values.Truthy(l.N.Get("focus_mask"))
            && Img(l.N.Get("background") ?? l.N.Get("idle_background")) is { Loaded: { } mask })
            return mask.HitUv((m.X - l.X) / l.W, (m.Y - l.Y) / l.H);
        return true;
    }

    private Laid? FindParent(Laid child)
    {
        foreach (var sl in _laidScreens)
            if (FindParentIn(sl.Root, child) is { } p) return p;
        return null;
    }
    private static Laid? FindParentIn(Laid l, Laid child)
    {
        foreach (var k in l.Kids)
        {
            if (ReferenceEquals(k, child)) return l;
            if (FindParentIn(k, child) is { } p) return p;
        }
        return null;
    }

    // Mouse events for every shown screen's tree (mouseareas, mouse-active
    // buttons, viewport wheel), modal screens blocking everything below them,
    // and focus changes fired back into the screens via expression statements.
    private void HandleScreenInput()
    {
        _prevHover.Clear();
        _screenKeys.Clear();
        // This is the topmost modal screen that isn't leaving. Every screen below it is skipped,
        // and the loop also stops after handling it.
        int modalFrom = _laidScreens.FindLastIndex(s => s.Modal && !s.Leaving);
        _screenModal = modalFrom >= 0;
        Laid? focus = null;
        LaidScreen? focusScreen = null;
        var mp = _ui.Mouse;
        // mouseareas collapse to one hover state across overlapping screens, and
        // like any other screen focus they're top-screen only — hover/unhover
        // effect pairs must not fire for layers hidden behind a modal.
        var mouseAreas = new List<(Laid L, LaidScreen S)>();
        Laid? kbFocus = null;
        LaidScreen? kbScreen = null;
        for (int i = _laidScreens.Count - 1; i >= 0; i--)
        {
            var ls = _laidScreens[i];
            if (ls.Leaving || i < modalFrom) continue;
            var all = new List<Laid>();
            Collect(ls.Root, all, null);
            foreach (var l in all) l.Hover = false;
            for (int k = all.Count - 1; k >= 0; k--)
            {
                var l = all[k];
                if (l.N.Kind == "mousearea") mouseAreas.Add((l, ls));
                else if (l.N.Kind == "input")   // text box: whichever one drew more recently owns the keyboard
                { if (kbFocus == null) { kbFocus = l; kbScreen = ls; } }
                else
                {
                    if (l.Interactive && !l.Insensitive && l.N.Kind != "viewport")
                        _ui.AddFocusable(new Rectangle((int)l.X, (int)l.Y, (int)l.W, (int)l.H),
                            l.N.Kind == "vbar" || (l.N.Kind == "bar" && Values.Truthy(l.N.Get("bar_vertical"))) ? 'y'
                            : l.N.Kind == "bar" ? 'x' : ' ');
                    // Only the first hit in top-down order becomes focus; later overlapping hits
                    // are ignored.
                    if (focus == null && l.N.Kind != "viewport" && HitTest(l, mp)) { focus = l; focusScreen = ls; }
                    if (l.N.Kind == "viewport" && l.Contains(mp) && _ui.Wheel != 0
                        && Values.Truthy(l.N.Get("mousewheel")))
                    { _scroll[l.N.Path] = (_scroll.TryGetValue(l.N.Path, out var s) ? s : 0) - _ui.Wheel * 90; _wheelUsed = true; }
                }
            }
            KeysAndTimers(ls.Root, ls);   // keys/timers are per screen, not per focus
            if (ls.Modal) break;           // modal screen: screens below can't hover or click
        }
        // An insensitive element under the cursor counts as no focus, so it gets no hovered
        // action.
        string? focusPath = focus is { Insensitive: false } ? focus.N.Path : null;
        if (focusPath != _focusPath)
        {
            if (FindLaid(_focusPath) is { } on && on.Item1.N.Get("unhovered") is { } un0) RunScreenAction(on.Item2, un0);
            if (focus != null && focusPath != null)
            {
                if (focus.N.Get("hovered") is { } h) RunScreenAction(focusScreen!, h);
                // hover= section of screen hover_sound: only sounds while hovering.
                if (focus.N.ForState("hover_sound", true, focus.Selected, focus.Insensitive) is string hs) PlaySfx(hs);
                // Fresh hover epoch: restart hover_* transforms/animations and
                // restart insensitive_* ones which are still running when a
                // sensitive state takes over the tag.
                int hsid = focus.N.Screen?.Stamp ?? 0;
                // The keys combine the screen stamp and the path, so a re-shown screen starts a
                // separate hover epoch.
                _hoverSince[$"{hsid}:{focus.N.Path}"] = Clock;
                _hoverSince[$"{hsid}:{focus.N.Path}#evt"] = Clock;
            }
            if (FindLaid(_focusPath) is { } lostFocus)
            {
                int lsid = lostFocus.Item1.N.Screen?.Stamp ?? 0;
                _hoverSince[$"{lsid}:{lostFocus.Item1.N.Path}"] = Clock;
                _hoverSince[$"{lsid}:{lostFocus.Item1.N.Path}#evt"] = Clock;
            }
            _focusPath = focusPath;
        }
        // When no drag is active and focus is null, HandleDrag returns false before touching the
        // screen argument.
        if (HandleDrag(focus, focusScreen!))
        {
            if (focus != null)
            {
                _prevHover.Add(focus.N.Path);
                focus.Hover = true;
                _ui.AnyHover = true;
            }
        }
        else if (focus != null && !focus.Insensitive)
        {
            _prevHover.Add(focus.N.Path);
            focus.Hover = true;
            _ui.AnyHover = true;
            focusScreen!.Rt.Tooltip = focus.N.Get("tooltip");
            if (focus.N.Kind is "bar" or "vbar") DragBar(focus, focusScreen);
            else if (_ui.Clicked && !_ui.ClickUsed)
            {
                _ui.ClickUsed = true;
                if (focus.N.Get("activate_sound") is string s) PlaySfx(s);
                RunScreenAction(focusScreen!, focus.Action);
            }
            else if (_ui.RightClicked && focus.N.Get("alternate") is { } alt) RunScreenAction(focusScreen!, alt);
        }
        else if (ScreenRuntime() is { } screenRt) screenRt.Tooltip = null;
        // mouseareas: own screen-language actions and own hovered/unhovered
        // effect pairs — several can overlap, so unlike the focus above they
        // don't collapse to one "hover".
        foreach (var (mouseArea, ls) in mouseAreas)
        {
            bool inside = mouseArea.Contains(mp);
            bool was = _hoverPaths.Contains(mouseArea.N.Path);
            // The hover set persists across frames, so hovered and unhovered fire only on entering
            // and leaving.
            if (inside && !was) { _hoverPaths.Add(mouseArea.N.Path); if (mouseArea.N.Get("hovered") is { } h) RunScreenAction(ls, h); }
            else if (!inside && was) { _hoverPaths.Remove(mouseArea.N.Path); if (mouseArea.N.Get("unhovered") is { } un) RunScreenAction(ls, un); }
        }
        // Text entry (screen input displayable): the topmost keyboard-focusable
        // screen's input field takes keystrokes into its variable, enter submits.
        _typingNow = kbFocus != null || _ev is InputEvent;
        if (kbFocus != null) TypeInto(kbFocus, kbScreen!);
        else if (_ev is InputEvent inEv && _mode == Mode.Playing) TypeBuiltinInput(inEv);
        // Keystrokes are cleared every frame even when nothing takes them, so they never carry
        // over.
        _typed = "";                                    // this frame's keystrokes are consumed
        _enterTyped = _backTyped = false;
        // This runs last, so screens above the modal backdrop still get the click first.
        if (_screenModal && _ui.Clicked) _ui.ClickUsed = true; // backdrop eats the click
    }

    private bool HandleDrag(Laid? focus, LaidScreen fs)
    {
        // nothing grabbed: a press on a draggable starts the drag.
        if (_drag == null)
        {
            if (focus is not { N.Kind: "drag" } || !_ui.MousePressed) return false;
            // A drag with no draggable property counts as draggable.
            if (focus.N.Has("draggable") && !Values.Truthy(focus.N.Get("draggable"))) return false;
            var key = NodeKey(focus.N);
            _drag = new DragState { Key = key, Path = focus.N.Path, Screen = fs,
                StartMouse = _ui.Mouse,
                StartOffset = _dragOffset.TryGetValue(key, out var o) ? o : Vector2.Zero };
            // @drag_raise=False keeps the tile's previous z-place across drags.
            if (focus.N.Get("drag_raise") is not false) _dragRaise[key] = ++_raiseCounter;
            _ui.ClickUsed = true;
            return true;
        }
        // something's grabbed: move it while the button is held, then drop it.
        var ds = _drag;
        var delta = _ui.Mouse - ds.StartMouse;
        // A press moving 4 px or less is a click. Once moved, the press stays a drag even if the
        // pointer returns.
        if (delta.Length() > 4) ds.Moved = true;
        // The offset is relative to where this drag began, so repeated drags accumulate.
        if (ds.Moved) _dragOffset[ds.Key] = ds.StartOffset + delta;
        _ui.ClickUsed = true;
        if (_ui.MouseDown && !_ui.Clicked) return true;   // still held, old button or not

        _drag = null;
        var grabbedLaid = FindLaid(ds.Path);
        if (grabbedLaid is not { } gi) return true;
        var g = gi.Item1;
        // An unmoved press is treated as a click and runs the drag's own action instead of a drop.
        if (!ds.Moved)
        {
            if (g.Action != null) RunScreenAction(ds.Screen, g.Action);
            return true;
        }
        // drop: nearest droppable in the same drag layer wins — by overlap area
        // for grabbed tiles, by the pointer being inside for mouse-drop ones.
        Laid? parent = g;
        while (parent != null && parent.N.Kind != "draggroup") parent = FindParent(parent);
        // Because best starts at 0, zero overlap never wins, and on a tie the first candidate
        // keeps the place.
        Laid? target = null; float best = 0;
        if (parent != null)
        {
            var all = new List<Laid>();
            void Walk(Laid x) { if (x.N.Kind == "drag" && !ReferenceEquals(x, g)) all.Add(x); foreach (var k in x.Kids) Walk(k); }
            Walk(parent);
            bool mouseDrop = Values.Truthy(g.N.Get("mouse_drop")) || Values.Truthy(parent.N.Get("mouse_drop"));
            foreach (var c in all)
            {
                if (c.N.Has("droppable") && !Values.Truthy(c.N.Get("droppable"))) continue;
                float score;
                if (mouseDrop) score = c.Contains(_ui.Mouse) ? 1 : 0;
                else
                {
                    var overlap = Rectangle.Intersect(g.Rect, c.Rect);
                    score = overlap.Width * overlap.Height;
                }
                if (score > best) { best = score; target = c; }
            }
        }
        {
            // Drag callbacks run on the screen's runtime: an event returned for
            // the main runtime replaces the current one, otherwise the queued
            // effects are applied.
            var rt = ds.Screen.Rt;
            try
            {
            RuntimeEvent? replace = null;
            var droppee = new List<object?> { DragProps(g) };
            var dropped = target == null ? null : DragProps(target);
            // Without a target, dragged runs only for a function or a string; the dropped callback
            // runs only when dragged returned no event.
            if (g.N.Get("dragged") is { } on && (dropped != null || on is FunctionRef or string))
                replace = rt.RunDragCallback(on, [droppee, dropped]);
            if (replace == null && target is { } t && t.N.Get("dropped") is { } onDropped)
                replace = rt.RunDragCallback(onDropped, [dropped, droppee]);
            // Snap-back restores the pre-drag offset only when nothing was hit.
            if (target == null && Values.Truthy(g.N.Get("drag_snap_back")))
                _dragOffset[ds.Key] = ds.StartOffset;      // Ren'Py's snap-back
            if (ReferenceEquals(rt, _rt) && replace != null) { SetEvent(replace); return true; }
            foreach (var e in rt.TakeEffects()) ApplyEffect(e);
            }
            catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); }
        }
        return true;
    }

    // Reorders a draggroup's drag children by when they were last raised, so
    // the most recently grabbed tile draws on top.
    private void RaiseDrags(UiNode n)
    {
        if (n.Kind == "draggroup" && n.Children.Any(c => c.Kind == "drag" && _dragRaise.ContainsKey(NodeKey(c))))
        {
            // OrderBy is stable, so unraised children keep their relative order beneath every
            // raised drag. ToList is needed before Clear because the query is deferred.
            var ordered = n.Children.OrderBy(c => c.Kind == "drag" && _dragRaise.TryGetValue(NodeKey(c), out var r) ? r : 0).ToList();
            n.Children.Clear(); n.Children.AddRange(ordered);
        }
        foreach (var c in n.Children) RaiseDrags(c);
    }

    // The mouse is over a focused button that has an alternate= action (right-click target).
    private bool MouseOverAlternate()
    {
        if (_focusPath != null && FindLaid(_focusPath) is { Item1.N: { } n }) return n.Has("alternate");
        return false;
    }

    private bool MouseOverScrollable()
    {
        foreach (var sl in _laidScreens)
        {
            var items = new List<Laid>(); Collect(sl.Root, items, null);
            if (items.Any(i => i.N.Kind == "viewport" && Values.Truthy(i.N.Get("mousewheel")) && i.Contains(_ui.Mouse))) return true;
        }
        return false;
    }

    // Find a laid node (and its screen) by path in the most recent layout.
    private (Laid, LaidScreen)? FindLaid(string? path)    // (laid, screen), last result
    {
        if (path == null) return null;
        // The first screen in list order holding the path wins.
        foreach (var ls in _laidScreens)
            if (FindIn(ls.Root, path) is { } l) return (l, ls);
        return null;
    }
    private static Laid? FindIn(Laid l, string path)
    {
        if (l.N.Path == path) return l;
        foreach (var k in l.Kids) if (FindIn(k, path) is { } found) return found;
        return null;
    }
}
