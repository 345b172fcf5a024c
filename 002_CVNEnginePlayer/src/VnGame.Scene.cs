/*
 * Renders the game's picture each frame. DrawScene walks the runtime's sprite layers and times
 * each sprite with its own clock. It turns each image value into a texture with Flatten, which
 * caches composites, text and solid colors as render targets through Cached, and Place turns that
 * into a DrawCmd. Sprites being hidden stay as ghosts, drawn with their "hide" transform until it
 * finishes. During a "move" transition each sprite slides between its old center in _moveFrom and
 * its new one. DrawSceneWithTransition then blends the old frame _from with the new frame _scene
 * by transition kind and progress; Cached ends and restarts the shared batch, so it must run
 * inside a begun batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using CVNEngine.Project;
using CVNEngine.Runtime;
using CVNEngine.Script;

namespace CVNEngine.Player;

public sealed partial class VnGame : Microsoft.Xna.Framework.Game
{
    /// Builds the final frame from the in-flight transition.
    void DrawSceneWithTransition()
    {
        var t = _transition;
        // With no transition, or a "move" or "pause" one, _scene is shown as is; move motion is
        // applied per sprite in DrawScene instead.
        if (t == null || t.Kind is "move" or "pause") { Blit(_scene, Vector2.Zero, Color.White); return; }
        // Progress from 0 to 1; e.g. _transT 0.25 of a _transLen of 1 gives 0.25, and any
        // overshoot stays at 1.
        float p = Math.Clamp(_transT / _transLen, 0, 1);
        var size = new Vector2(W, H);
        switch (t.Kind)
        {
            case "fade":
            {
                var col = ParseColor(t.Color) ?? Color.Black;
                // Fade runs on raw seconds, not p: with Out 0.5, Hold 0.2 and In 0.5, at 0.25
                // _from shows at alpha 0.5 over the color, at 0.6 only the color shows, and at
                // 0.95 _scene shows at (0.95-0.7)/0.5 = 0.5.
                float fadeOut = (float)t.Out, hold = (float)t.Hold, fadeIn = (float)t.In, tt = _transT;
                // The color fills the frame first so both halves of the fade blend into it.
                _ui.Rect(new Rectangle(0, 0, W, H), col);
                if (tt < fadeOut) Blit(_from, Vector2.Zero, Color.White * (fadeOut > 0 ? (1 - tt / fadeOut) : 0));
                else if (tt < fadeOut + hold) { }
                else Blit(_scene, Vector2.Zero, Color.White * (fadeIn > 0 ? Math.Clamp((tt - fadeOut - hold) / fadeIn, 0, 1) : 1));
                break;
            }
            case "pixellate":
            {
                int steps = Math.Max(1, t.Steps);
                if (p < 0.5f)
                {
                    // Block size climbs to steps at the midpoint on the old frame, then falls back
                    // on the new one; with steps 4, p 0.3 gives ceil(2.4) = 3 and p 0.8 gives
                    // ceil(1.6) = 2.
                    int block = (int)Math.Ceiling(p * 2 * steps);
                    DrawPixellated(_from, block);
                }
                else
                {
                    int block = (int)Math.Ceiling((1 - p) * 2 * steps);
                    DrawPixellated(_scene, block);
                }
                break;
            }
            case "wipe":
            {
                Blit(_from, Vector2.Zero, Color.White);
                var d = Dir(t.Direction);
                // The revealed strip grows from the right edge for negative X, from the left for
                // positive X, from the bottom for negative Y, else from the top; e.g. W 1280, p
                // 0.25, negative X gives X 960, width 321, the +1 closing a rounding gap.
                Rectangle r = d.X < 0 ? new((int)(W * (1 - p)), 0, (int)(W * p) + 1, H)
                    : d.X > 0 ? new(0, 0, (int)(W * p), H)
                    : d.Y < 0 ? new(0, (int)(H * (1 - p)), W, (int)(H * p) + 1)
                    : new(0, 0, W, (int)(H * p));
                // The source is the same region in _scene's texels, scaled by PixelScale, while
                // the destination is in logical pixels.
                _batch.Draw(_scene, r, new Rectangle((int)(r.X * PixelScale), (int)(r.Y * PixelScale), (int)(r.Width * PixelScale), (int)(r.Height * PixelScale)), Color.White);
                break;
            }
            case "slide":
                Blit(_from, Vector2.Zero, Color.White);
                // The new frame starts one screen opposite the direction and slides in over the
                // still old frame.
                Blit(_scene, -Dir(t.Direction) * size * (1 - p), Color.White);
                break;
            case "slideaway":
                Blit(_scene, Vector2.Zero, Color.White);
                // The new frame stays put while the old one slides off in the direction.
                Blit(_from, Dir(t.Direction) * size * p, Color.White);
                break;
            case "push":
            {
                var d = Dir(t.Direction);
                Blit(_from, d * size * p, Color.White);
                // Both frames move together; the new one trails exactly one screen behind the old.
                Blit(_scene, d * size * p - d * size, Color.White);
                break;
            }
            case "zoom":
            {
                bool zoomIn = t.Direction != "out";
                var bg = zoomIn ? _from : _scene;
                var fg = zoomIn ? _scene : _from;
                var scale = zoomIn ? p : (1 - p);
                Blit(bg, Vector2.Zero, Color.White);
                // Scaled about the texture's center onto the screen center; the scale reaches
                // 1/PixelScale at full progress so the frame covers W×H, and never drops below
                // 0.001.
                _batch.Draw(fg, size / 2, null, Color.White, 0, size * PixelScale / 2, Math.Max(0.001f, scale) / PixelScale, SpriteEffects.None, 0);
                break;
            }
            case "punch":
            {
                // The shake amplitude decays linearly from 12 pixels to 0, oscillating at 60
                // radians per second, about 9.5 times a second.
                float amp = 12 * (1 - p), shake = (float)Math.Sin(_transT * 60);
                var off = t.Direction == "h" ? new Vector2(amp * shake, 0) : new Vector2(0, amp * shake);
                Blit(_scene, off, Color.White);
                break;
            }
            case "iris":
            case "imagedissolve":
            case "blinds":
            case "squares":
                if (_maskLevels != null)
                {
                    // The second argument is Ramp/256 for imagedissolve (Ramp 64 gives 0.25) and
                    // 0.05 for the others; without mask levels these kinds fall back to a
                    // crossfade.
                    UpdateMask(p, t.Kind == "imagedissolve" ? (float)(t.Ramp / 256d) : 0.05f);
                    DrawMasked();
                    break;
                }
                Blit(_from, Vector2.Zero, Color.White);
                Blit(_scene, Vector2.Zero, Color.White * p);
                break;
            default:
                Blit(_from, Vector2.Zero, Color.White);
                Blit(_scene, Vector2.Zero, Color.White * p);
                break;
        }
    }

    /// <summary>
    /// Dropping the clocks makes every sprite's animation time restart from zero on its next draw.
    /// </summary>
    void ResetSceneClocks() { _spriteClocks.Clear(); _ghosts.Clear(); _drawn.Clear(); }

    double SpriteTime(SpriteState s)
    {
        var k = s.Layer + "/" + s.Tag;
        // A clock keyed by layer and tag restarts when the sprite's Stamp changes; first seen at
        // clock 10 it reads 0, at 12.5 it reads 2.5, and a new stamp at 13 resets it to 0.
        if (!_spriteClocks.TryGetValue(k, out var c) || c.Stamp != s.Stamp) { c = (s.Stamp, _clock); _spriteClocks[k] = c; }
        return _clock - c.Start;
    }

    void OnHidden(SpriteState s)
    {
        // Without a hide handler, or while skipping, the sprite simply vanishes; otherwise it is
        // kept and timed from now.
        if (_skip || _rt == null || !_rt.HasHideHandler(s)) return;
        _ghosts.Add(new Ghost(s, _clock));
    }

    void DrawScene()
    {
        // The title screen, and an error with no current statement, draw no scene.
        if (_rt == null || _mode == Mode.Title || (_mode == Mode.Error && _rt.Current == null)) return;
        // A map event draws only the map's picture.
        if (_ev is MapEvent me)
        {
            var img = _assets.ImageByPath(me.Map.Image);
            if (img != null) _batch.Draw(img.Texture, new Rectangle(0, 0, W, H), Color.White);
            return;
        }
        // A shop event draws its background, then the item sprites of the scene.
        var bgShop = (_ev as ShopEvent)?.Shop.Background;
        if (bgShop != null)
        {
            if (_assets.Image(bgShop) is { } i) _batch.Draw(i.Texture, new Rectangle(0, 0, W, H), Color.White);
        }
        var drawn = new Dictionary<string, DrawCmd>();
        // The "master" layer comes first; the others keep their first-seen order because OrderBy
        // is stable, and "master" is added even when it has no sprites.
        var layers = _rt.State.Scene.Sprites.Select(s => s.Layer).Distinct().OrderBy(l => l == "master" ? 0 : 1).ToList();
        if (!layers.Contains("master")) layers.Insert(0, "master");
        // So is a layer whose last sprite just left, for its ghosts and leaving move sprites.
        layers.AddRange(_ghosts.Select(g => g.Sprite.Layer).Concat(_moveFrom.Keys.Select(k => k[..k.IndexOf('/')]))
            .Distinct().Where(l => !layers.Contains(l)).ToList());
        var mv = _transition?.Kind == "move" ? _transition : null;
        // The warped move progress; it is 1 outside a move, so no interpolation happens.
        float mp = mv == null ? 1 : (float)Atl.Warp(mv.Warper, Math.Clamp(_transT / _transLen, 0, 1));
        foreach (var layer in layers)
        {
            foreach (var s in _rt.SpritesInOrder(layer))
            {
                if (bgShop != null && s.Tag == "bg") continue;   // the shop background was drawn already
                TransformProps tp;
                // A script error aborts the whole draw and shows the error, leaving _drawn as it
                // was.
                try { tp = _rt.ComputeTransform(s, SpriteTime(s)).Props; }
                catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); return; }
                // SpriteTime gives the same value twice here because _clock does not change during
                // the draw.
                var cmd = Place(_rt.ResolveSprite(s), tp, SpriteTime(s));
                if (cmd == null) continue;
                string key = s.Layer + "/" + s.Tag;
                // The placement is recorded before any move lerp, so _drawn holds where sprites
                // end up, not where they are mid-move.
                drawn[key] = cmd;
                if (mv != null)
                {
                    // A sprite that was already present slides from its old center; a new one
                    // slides in from the Enter side if there is one, otherwise it appears in
                    // place.
                    if (_moveFrom.TryGetValue(key, out var was)) cmd = cmd with { Center = Vector2.Lerp(was.Center, cmd.Center, mp) };
                    else if (mv.Enter != null) cmd = cmd with { Center = Vector2.Lerp(Offscreen(cmd, mv.Enter), cmd.Center, mp) };
                }
                Draw(cmd);
            }
            // Sprites leaving in a move are drawn from their old places, which haven't been cleared yet: that is the move effect.
            if (mv != null)
                foreach (var (key, cmd) in _moveFrom)
                    if (key.StartsWith(layer + "/") && !drawn.ContainsKey(key) && mv.Leave != null)
                        Draw(cmd with { Center = Vector2.Lerp(cmd.Center, Offscreen(cmd, mv.Leave), mp) });
            // Old sprites of this layer that are still hiding are drawn with their own "hide" progress.
            foreach (var g in _ghosts.Where(g => g.Sprite.Layer == layer).ToList())
            {
                // The ghost's time counts from its hide; it is removed once the "hide" transform
                // reports done, and the ToList copy permits that removal mid-loop.
                var (gp, done) = _rt.ComputeTransform(g.Sprite, _clock - g.Start, "hide");
                if (done) { _ghosts.Remove(g); continue; }
                var cmd = Place(_rt.ResolveSprite(g.Sprite), gp, _clock - g.Start);
                if (cmd != null) Draw(cmd);
            }
        }
        // This frame's placements replace the previous map.
        _drawn = drawn;
    }

    /// Offscreen anchor for a move-entry side.
    Vector2 Offscreen(DrawCmd c, string side)
    {
        // The center sits half the scaled size past the edge, so the sprite is fully off screen; a
        // 200-wide sprite on "left" gets X -100, and any unknown side means the bottom.
        float w = c.Src.Width * Math.Abs(c.Scale.X), h = c.Src.Height * Math.Abs(c.Scale.Y);
        return side switch
        {
            "left" => new Vector2(-w / 2, c.Center.Y),
            "right" => new Vector2(W + w / 2, c.Center.Y),
            "top" => new Vector2(c.Center.X, -h / 2),
            _ => new Vector2(c.Center.X, H + h / 2),
        };
    }

    void Draw(DrawCmd c)
    {
        // An additive sprite restarts the batch with additive blending for this one draw, then
        // returns to the default; the origin at the source center makes rotation and scaling pivot
        // on Center.
        if (c.Alpha <= 0) return;
        if (c.Additive) { _batch.End(); Begin(null, BlendState.Additive); }
        _batch.Draw(c.Tex, c.Center, c.Src, Color.White * c.Alpha, c.Rotation, new Vector2(c.Src.Width / 2f, c.Src.Height / 2f), c.Scale, c.Flip, 0);
        if (c.Additive) { _batch.End(); Begin(null, null); }
    }

    /// Flatten an image value into a texture + the transform it itself carries.
    Flat? Flatten(ImageValue img, double t, int depth = 0)
    {
        var rt = _rt ?? _titleRt;
        // The depth limit of 10 stops names that resolve to each other from recursing without end.
        if (depth > 10 || rt == null) return null;
        switch (img)
        {
            case ImageFile f:
                // The path is tried as given, then under "images/".
                var tf = _assets.ImageByPath(f.Path) ?? _assets.ImageByPath("images/" + f.Path);
                return tf == null ? null : new Flat(tf.Texture, null);
            case ImageRef r:
            {
                var target = rt.ResolveName(r.Name);
                // A name that resolves to itself is a leaf looked up as an image asset; any other
                // target is flattened in turn.
                return target is ImageRef self && self.Name == r.Name ? (_assets.Image(r.Name) is { } tile ? new Flat(tile.Texture, null) : null) : Flatten(target, t, depth + 1);
            }
            case ImageSolid sol:
            {
                // key includes the size, or an image used at two sizes would pin the first
                var tex = Cached($"solid:{sol.Color}:{sol.Width}:{sol.Height}", (int)(sol.Width ?? W), (int)(sol.Height ?? H), () => _batch.Draw(_assets.Pixel, new Rectangle(0, 0, (int)(sol.Width ?? W), (int)(sol.Height ?? H)), RichText.ParseColor(sol.Color) ?? Color.Black));
                return new Flat(tex, null);
            }
            case ImageNull: return null;
            case ImageText txt:
            {
                // The cache is checked before layout so cached text is never laid out again.
                var key = $"text:{txt.Text}:{txt.Size}:{txt.Color}:{txt.Font}";
                if (_imageCache.TryGetValue(key, out var tx)) return new Flat(tx, null);
                // Same path as the in-dialogue text: inline tags, embedded images.
                string marked = txt.Font != null ? $"{{font={txt.Font}}}{txt.Text}{{/font}}" : txt.Text;
                var rich = LayoutOrFallback(
                    () => RichText.Layout(marked, W - 80, (float)txt.Size, RichText.ParseColor(txt.Color) ?? Color.White, _assets, p => Flatten(rt.ResolveName(p), t, depth + 1)?.Tex),
                    () => RichText.Layout(txt.Text.Replace("{", "{{"), W - 80, (float)txt.Size, RichText.ParseColor(txt.Color) ?? Color.White, _assets, _ => null));
                float rw = RichWidth(rich);
                AlignText(rich, rw, 0.5f);
                // There are 4 pixels of padding for width. Height is at least 1.4 times the font
                // size. Drawn once into the cache, so no mouse position: no link shows hovered.
                var tex = Cached(key, Math.Max(1, (int)rw + 4), Math.Max(1, (int)Math.Max(rich.Height, txt.Size * 1.4)), () => rich.Draw(_batch, _assets.Pixel, Vector2.Zero, float.MaxValue, new Vector2(float.NaN), Theme.Accent));
                return new Flat(tex, null);
            }
            case ImageComposite comp:
            {
                // Parts are flattened first, and their textures may enter the cache themselves.
                var key = "comp:" + Key(comp);
                if (_imageCache.TryGetValue(key, out var hit)) return new Flat(hit, null);
                var parts = comp.Parts.Select(p => (p.X, p.Y, F: Flatten(p.Image, t, depth + 1))).ToList();
                // Without an explicit width, the widest part's right edge is used; parts at X 0
                // width 100 and X 50 width 120 give 170, and no drawable part gives 1.
                int w = comp.Width > 0 ? (int)comp.Width : (parts.Where(p => p.F != null).Select(p => (int)p.X + p.F!.Tex.Width).DefaultIfEmpty(1).Max());
                int h = comp.Height > 0 ? (int)comp.Height : (parts.Where(p => p.F != null).Select(p => (int)p.Y + p.F!.Tex.Height).DefaultIfEmpty(1).Max());
                var tex = Cached(key, w, h, () => { foreach (var p in parts) if (p.F != null) _batch.Draw(p.F.Tex, new Vector2((float)p.X, (float)p.Y), Color.White); });
                return new Flat(tex, null);
            }
            case ImageTransformed tr:
            {
                var inner = Flatten(tr.Child, t, depth + 1);
                if (inner == null) return null;
                // The transform is applied to the child's props, or to top-left defaults, and the
                // result travels with the child's texture.
                var merged = inner.Inner?.Clone() ?? TransformProps.TopLeft();
                rt.ApplyTransformValue(tr.Transform, merged);
                return inner with { Inner = merged };
            }
            case ImageAtl a:
            {
                // The ATL block is evaluated at time t; with no child there is nothing to draw.
                var merged = rt.ComputeAtlImage(a, t);
                if (merged.Child == null) return null;
                var inner = merged.Child is ImageValue v ? Flatten(v, t, depth + 1) : null;
                if (inner == null) return null;
                return inner with { Inner = merged };
            }
            default: return null;
        }
    }

    /// Runs the first builder; on any failure, the fallback.
    static T LayoutOrFallback<T>(Func<T> first, Func<T> fallback)
    {
        try { return first(); }
        catch (Exception) { return fallback(); }
    }

    /// <summary>
    /// Structurally equal composites and transformed images get equal keys, so they share one
    /// cached texture; other values use their ToString.
    /// </summary>
    static string Key(ImageValue v) => v switch
    {
        ImageComposite c => $"[{c.Width}x{c.Height}:{string.Join(";", c.Parts.Select(p => $"{p.X},{p.Y},{Key(p.Image)}"))}]",
        ImageTransformed t => $"T({Key(t.Child)}|{string.Join(",", t.Transform.Props.Select(kv => kv.Key + "=" + Values.Display(kv.Value)))})",
        _ => v.ToString()!,
    };

    /// Render something to a cached texture, at its natural size.
    Texture2D Cached(string key, int w, int h, Action draw)
    {
        if (_imageCache.TryGetValue(key, out var hit)) return hit;
        // PreserveContents keeps the texture's pixels after the device switches to other targets.
        var tex = new RenderTarget2D(GraphicsDevice, Math.Max(1, w), Math.Max(1, h), false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        // The open batch is ended and the current targets saved so the draw goes only into the new
        // texture; both are restored afterward.
        _batch.End();
        var prev = GraphicsDevice.GetRenderTargets();
        GraphicsDevice.SetRenderTarget(tex);
        GraphicsDevice.Clear(Color.Transparent);
        _batch.Begin(samplerState: SamplerState.LinearClamp);
        draw();
        _batch.End();
        GraphicsDevice.SetRenderTargets(prev);
        Begin(null, null);
        _imageCache[key] = tex;
        return tex;
    }

    /// Place an atom. The image may itself carry a transformation; the atom's props
    /// are applied on top — so a user transform composes with the authored one
    /// rather than replacing it.
    DrawCmd? Place(ImageValue img, TransformProps p, double t)
    {
        var f = Flatten(img, t);
        if (f == null) return null;
        var tex = f.Tex;
        var inner = f.Inner;
        // Zooms and alpha multiply and rotation adds, so an atom zoom of 2 on an inner 0.5 gives
        // 1.
        double zoom = p.Zoom * (inner?.Zoom ?? 1), xz = p.XZoom * (inner?.XZoom ?? 1), yz = p.YZoom * (inner?.YZoom ?? 1);
        double alpha = p.Alpha * (inner?.Alpha ?? 1), rotate = p.Rotate + (inner?.Rotate ?? 0);
        // An atom crop replaces the inner crop rather than combining with it.
        double[]? crop = p.Crop ?? inner?.Crop;
        bool rel = p.Crop != null ? p.CropRel : inner?.CropRel ?? false;
        var src = new Rectangle(0, 0, tex.Width, tex.Height);
        if (crop != null)
        {
            // A relative crop is a fraction of the texture's own size.
            double cx = rel ? crop[0] * tex.Width : crop[0], cy = rel ? crop[1] * tex.Height : crop[1];
            double cw = rel ? crop[2] * tex.Width : crop[2], ch = rel ? crop[3] * tex.Height : crop[3];
            src = Rectangle.Intersect(src, new Rectangle((int)cx, (int)cy, (int)Math.Max(1, cw), (int)Math.Max(1, ch)));
            if (src.Width <= 0 || src.Height <= 0) return null;
        }
        // An explicit size overrides the source size, then zoom scales it; a negative axis zoom
        // only flips, so its absolute value sizes it.
        double w = p.XSize ?? inner?.XSize ?? src.Width, h = p.YSize ?? inner?.YSize ?? src.Height;
        w *= zoom * Math.Abs(xz); h *= zoom * Math.Abs(yz);
        // Position resolves against the screen and anchor against the sprite's own width; if XPos
        // resolves to 640 and XAnchor to 100 on a 200-wide sprite, the left edge is 540 and the
        // center 640.
        double x = p.XPos.Resolve(W) - p.XAnchor.Resolve(w) + p.XOffset + (inner?.XOffset ?? 0);
        double y = p.YPos.Resolve(H) - p.YAnchor.Resolve(h) + p.YOffset + (inner?.YOffset ?? 0);
        var flip = (xz < 0 ? SpriteEffects.FlipHorizontally : SpriteEffects.None) | (yz < 0 ? SpriteEffects.FlipVertically : SpriteEffects.None);
        // The center is the top-left plus half the size, and the scale is target size over source
        // size.
        return new DrawCmd(tex, src, new Vector2((float)(x + w / 2), (float)(y + h / 2)), new Vector2((float)(w / src.Width), (float)(h / src.Height)), MathHelper.ToRadians((float)rotate), (float)alpha, flip, p.Additive);
    }

    float Clock => (float)_clock;
    void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Backspace and Enter only raise flags; other non-control characters are appended to
        // _typed.
        if (e.Key == Keys.Back) { _backTyped = true; return; }
        if (e.Key == Keys.Enter) { _enterTyped = true; return; }
        if (!char.IsControl(e.Character)) _typed += e.Character;
    }
    /// <summary>
    /// False when the project has no program.
    /// </summary>
    bool HasScreen(string name) => _project.Program?.Screens.ContainsKey(name) ?? false;
}
