using System.Linq;
using CVNEngine.Runtime;
using CVNEngine.Script;
using CVNEngine.Saves;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CVNEngine.Player;

/// <summary>The GUI shell: engine menus are replaceable screen files, so this draws them generically.</summary>
public sealed partial class VnGame : Microsoft.Xna.Framework.Game
{
    /// <summary>Lays out one node and its children within the available size.</summary>
    private Laid Lay(UiNode n, float aw, float ah, Laid? button)
    {
        var result = new Laid { N = n };
        // An interactive node's action and hover state, from the click renderer's rules.
        if (n.Kind is "button" or "imagebutton" or "hotspot" or "drag")
        {
            var rt = ScreenRuntime();
            result.Interactive = true;
            result.Action = n.Get("action");
            // Hover reacts one frame late: the previous frame's highlight decorates this one,
            // so new boxes are decorated on the frame after the pointer reaches them.
            result.Hover = _prevHover.Contains(n.Path);
            // Only a literal bool overrides; any other selected= value falls back to the action's
            // state.
            result.Selected = n.Get("selected") is bool b ? b : IsSelectedAction(rt, result.Action);
            // An explicit sensitive= always wins over the action's own sensitivity.
            var sensitive = n.Has("sensitive") ? Values.Truthy(n.Get("sensitive"))
                // With no action, a drag keeps its sensitivity, while button style flags
                // (hovered=, alternate=) make a manual button, which is sensitive with no action at all.
                : result.Action != null ? IsSensitiveAction(rt, result.Action)
                : n.Kind == "drag" || (n.Kind == "button" && (n.Has("hovered") || n.Has("alternate")));
            result.Insensitive = !sensitive;
            // An insensitive control never shows hover, whatever the previous frame recorded.
            if (result.Insensitive) result.Hover = false;
            // Children below are laid out with this node as their enclosing button, so their state
            // styling follows it.
            button = result;
        }
        var (hov, sel, ins) = StateOf(n, button);
        // Style properties as they apply in the node's current state.
        object? Styled(string key) => n.ForState(key, hov, sel, ins);
        var innerAW = Size(n, 'x', aw, aw) - Pad(n, "left") - Pad(n, "right");
        var innerAH = Size(n, 'y', ah, ah) - Pad(n, "top") - Pad(n, "bottom");
        switch (n.Kind)
        {
            case "text":
            {
                // The wrap width is xmaximum, else xsize, else the parent's.
                float wrapW = n.Get("xmaximum") is { } mx && AsPlace(mx) is { } pm ? (float)pm.Resolve(aw)
                    : n.Get("xsize") is { } xs && AsPlace(xs) is { } px ? (float)px.Resolve(aw) : aw;
                var raw = n.Args.Count > 0 ? Values.Display(n.Args[0]) : "";
                var what = n.Id == "what" && _rich != null;
                result.IsWhat = what;
                result.Text = LayoutText(n, raw, wrapW, Styled);
                // Only the dialogue text (id "what" while rich text is shown) carries the reveal
                // progress.
                if (what) result.TextShown = _reveal;
                // A text's box is its measured width, capped by xsize/ xmaximum and the parent.
                // The width is the single longest line's advance, not a glyph bounding box.
                var measW = RichWidth(result.Text);
                var measH = result.Text.Height;
                result.W = Size(n, 'x', measW, aw);
                result.H = Size(n, 'y', measH, ah);
                AlignText(result.Text, result.W, Num(n.Get("text_align"), 0));
                break;
            }
            case "add":
            {
                var solid = n.Args.Count > 0 && (n.Args[0] is ImageSolid || n.Args[0] is ImageFrame
                    || n.Args[0] is string s && s.StartsWith('#'));
                if (solid)
                {
                    // Filled boxes (`add solid(...)`) and colour boxes (`add "#a00"`) fill their parent.
                    result.W = Size(n, 'x', aw, aw);
                    result.H = Size(n, 'y', ah, ah);
                    break;
                }
                var img = Img(n.Args.Count > 0 ? n.Args[0] : null);
                float w0 = img?.Tex.Width ?? 0;
                float h0 = img?.Tex.Height ?? 0;
                // A zoom transform in the displayable's chain scales its own box.
                if (img?.Inner is { } displ) { w0 *= (float)displ.Zoom; h0 *= (float)displ.Zoom; }
                var zoom = Num(n.Get("zoom"), 1);
                result.W = Size(n, 'x', w0 * zoom, aw);
                result.H = Size(n, 'y', h0 * zoom, ah);
                // `add <image> xsize N` scales both axes keeping the image's aspect, unless
                // `ysize` is given as well. Only a plain sprite add scales; solid boxes take
                // their xsize as their width, and a 0-height image keeps its width.
                if (n.Has("xsize") && !n.Has("ysize") && w0 > 0)
                    result.H = result.W * h0 / w0;
                if (n.Has("ysize") && !n.Has("xsize") && h0 > 0)
                    result.W = result.H * w0 / h0;
                break;
            }
            case "imagebutton":
            case "drag" when n.Children.Count == 0:
            {
                // An imagebutton, or a drag with no children, takes its idle (or hover) image's
                // extent; a drag with children packs them like any other container.
                var img = Img(n.Get("idle")) ?? Img(n.Get("hover"));
                float zoom = Num(n.Get("zoom"), 1);
                result.W = Size(n, 'x', (img?.Tex.Width ?? 0) * zoom, aw);
                result.H = Size(n, 'y', (img?.Tex.Height ?? 0) * zoom, ah);
                break;
            }
            case "null":
                result.W = Size(n, 'x', Px(n.Get("width"), aw, 0), aw);
                result.H = Size(n, 'y', Px(n.Get("height"), ah, 0), ah);
                break;
            case "bar":
            case "vbar":
                // Bars default to 400x12, vertical bars to 12x400, before xsize/ysize apply.
                result.W = Size(n, 'x', n.Kind == "bar" ? 400 : 12, aw);
                result.H = Size(n, 'y', n.Kind == "bar" ? 12 : 400, ah);
                result.Interactive = true;
                result.Hover = _prevHover.Contains(n.Path);
                break;
            case "input":
            {
                // Rendered as the current value followed by a blinking `|` caret.
                var value = InputText(n);
                var mask = InputOpt(n, "mask");
                // The mask repeats once per character, so "*" over "abc" gives "***"; an empty
                // mask shows the text.
                if (mask != null && mask != "") value = string.Concat(Enumerable.Repeat(mask, value.Length));
                var shown = Values.Display(n.Get("prefix") ?? "") + value
                    + (((int)(Clock * 2)) % 2 == 0 ? "|" : " ") + Values.Display(n.Get("suffix") ?? "");
                result.Text = LayoutText(n, shown, aw, Styled);
                result.W = Size(n, 'x', RichWidth(result.Text), aw);
                // The box is at least 1.3 times the font size, 44.2 at the default 34, so an empty
                // input keeps its height.
                result.H = Size(n, 'y', Math.Max(result.Text.Height, Num(n.Get("size"), Theme.TextSize) * 1.3f), ah);
                break;
            }
            case "vbox":
            case "hbox":
            {
                var vert = n.Kind == "vbox";
                var spacing = Num(n.Get("spacing"), 0);
                float major = 0, minor = 0;
                foreach (var c in n.Children)
                {
                    // Key and timer nodes keep their place in Kids but get no box and are skipped
                    // when placing.
                    if (c.Kind is "key" or "timer") { result.Kids.Add(new Laid { N = c }); continue; }
                    // Each child gets only the major-axis space left after earlier children and
                    // their spacing, clamped at zero, so later children see less room; the minor
                    // axis always offers the full inner size.
                    var kid = Lay(c, vert ? innerAW : Math.Max(0, innerAW - major),
                        vert ? Math.Max(0, innerAH - major) : innerAH, button);
                    result.Kids.Add(kid);
                    major += (vert ? kid.H : kid.W) + spacing;
                    minor = Math.Max(minor, vert ? kid.W : kid.H);
                }
                // Removes the spacing added after the last child; e.g. three 20-high children with
                // spacing 5 give 70. An empty box stays at 0.
                major = Math.Max(0, major - spacing);
                result.W = Size(n, 'x', (vert ? minor : major) + Pad(n, "left") + Pad(n, "right"), aw);
                result.H = Size(n, 'y', (vert ? major : minor) + Pad(n, "top") + Pad(n, "bottom"), ah);
                var pw = result.W - Pad(n, "left") - Pad(n, "right");
                var ph = result.H - Pad(n, "top") - Pad(n, "bottom");
                // Second pass: positions along the packing axis, each child placed within the
                // box's inner area.
                var cursor = 0f;
                foreach (var c in result.Kids)
                {
                    if (c.N.Kind is "key" or "timer") continue;
                    Place(c, pw, ph, vert, !vert);
                    // Offsets move only the child, never the cursor, so later siblings don't
                    // shift.
                    if (vert) { c.Y = cursor + Num(c.N.Get("yoffset"), 0); cursor += c.H + spacing; }
                    else { c.X = cursor + Num(c.N.Get("xoffset"), 0); cursor += c.W + spacing; }
                    // Padding is added after Place, which positions within the inner area only.
                    c.X += Pad(n, "left");
                    c.Y += Pad(n, "top");
                }
                break;
            }
            case "grid":
            {
                // Children lay out cols x rows, row-major unless transpose.
                var cols = Math.Max(1, (int)Num(n.Args.ElementAtOrDefault(0), 1));
                var rows = Math.Max(1, (int)Num(n.Args.ElementAtOrDefault(1), 1));
                var xsp = Num(n.Get("xspacing") ?? n.Get("spacing"), 0);
                var ysp = Num(n.Get("yspacing") ?? n.Get("spacing"), 0);
                var kids = n.Children.Where(c => c.Kind is not ("key" or "timer")).ToList();
                // A filled cell shares the inner width after spacing; e.g. 300 wide, xspacing 10,
                // 3 columns gives (300 - 20) / 3 = 93.3.
                var cellW = Values.Truthy(n.Get("xfill")) ? (innerAW - xsp * (cols - 1)) / cols : 0;
                var cellH = Values.Truthy(n.Get("yfill")) ? (innerAH - ysp * (rows - 1)) / rows : 0;
                var laid = kids.Select(c => Lay(c, cellW > 0 ? cellW : innerAW,
                    cellH > 0 ? cellH : innerAH, button)).ToList();
                // Without fill, every cell takes the widest (tallest) child, so all cells are
                // uniform.
                if (cellW == 0) cellW = laid.Count == 0 ? 0 : laid.Max(k => k.W);
                if (cellH == 0) cellH = laid.Count == 0 ? 0 : laid.Max(k => k.H);
                // Children beyond cols x rows are laid out but never added or drawn.
                for (int i = 0; i < laid.Count && i < cols * rows; i++)
                {
                    // With transpose, children fill columns first; e.g. cols 3, rows 2, i = 3
                    // lands at column 0, row 1 row-major but column 1, row 1 transposed.
                    int col = Values.Truthy(n.Get("transpose")) ? i / rows : i % cols;
                    int row = Values.Truthy(n.Get("transpose")) ? i % rows : i / cols;
                    var child = Place(laid[i], cellW, cellH, false, false);
                    child.X += Pad(n, "left") + col * (cellW + xsp);
                    child.Y += Pad(n, "top") + row * (cellH + ysp);
                    result.Kids.Add(child);
                }
                result.W = Size(n, 'x', cols * cellW + xsp * (cols - 1) + Pad(n, "left") + Pad(n, "right"), aw);
                result.H = Size(n, 'y', rows * cellH + ysp * (rows - 1) + Pad(n, "top") + Pad(n, "bottom"), ah);
                break;
            }
            case "viewport":
            {
                result.W = Size(n, 'x', aw, aw);
                result.H = Size(n, 'y', ah, ah);
                result.Interactive = true;
                result.Hover = _prevHover.Contains(n.Path);
                // The child lays out at full height so the scroll range is the content's;
                // the scroll offset shifts it by its current (persistent) amount.
                float cy = 0;
                foreach (var c in n.Children)
                {
                    // The large height lets the child take its natural height, which becomes the
                    // scroll range.
                    var kid = Lay(c, result.W - Pad(n, "left") - Pad(n, "right"), 100000, button);
                    kid = Place(kid, result.W - Pad(n, "left") - Pad(n, "right"), 0, true, false);
                    kid.Y = cy;
                    cy += kid.H;
                    result.Kids.Add(kid);
                }
                result.ContentH = cy;
                var key = n.Path;
                // The stored offset is created only on first layout, so yinitial never overrides
                // later scrolling; the base handed to Px is the largest offset, padding included, and
                // the default is the top.
                if (!_scroll.ContainsKey(key))
                    _scroll[key] = Px(n.Get("yinitial"), MathF.Max(0, cy - (result.H - Pad(n, "top") - Pad(n, "bottom"))), 0);
                // The offset is clamped every frame against content height minus the inner height,
                // so shrunk content never leaves a stale offset; e.g. content 900, height 400,
                // padding 10+10 gives a maximum of 520.
                var s = Math.Clamp(_scroll[key], 0, MathF.Max(0, cy - (result.H - Pad(n, "top") - Pad(n, "bottom"))));
                _scroll[key] = s;
                // Content moves up by the scroll offset, so a positive offset shows lower content.
                foreach (var kid in result.Kids) { kid.X += Pad(n, "left"); kid.Y += Pad(n, "top") - s; }
                break;
            }
            case "imagemap":
            {
                // Sized by its ground image; hotspots sit on it at their rectangles.
                var ground = Img(n.Get("ground")) ?? Img(n.Get("idle"));
                result.W = Size(n, 'x', ground?.Tex.Width ?? aw, aw);
                result.H = Size(n, 'y', ground?.Tex.Height ?? ah, ah);
                foreach (var c in n.Children)
                {
                    if (c.Kind != "hotspot") result.Kids.Add(Place(Lay(c, result.W, result.H, button), result.W, result.H, false, false));
                    else
                    {
                        var hk = Lay(c, result.W, result.H, null);
                        // The rectangle is [x, y, w, h]; with no list the hotspot gets a zero box,
                        // and a list shorter than four keeps its laid-out box.
                        var r = c.Args.Count > 0 && c.Args[0] is List<object> ra
                            ? ra.Select(x => Num(x, 0)).ToArray() : new float[4];
                        if (r.Length >= 4) { hk.X = r[0]; hk.Y = r[1]; hk.W = r[2]; hk.H = r[3]; }
                        result.Kids.Add(hk);
                    }
                }
                break;
            }
            case "mousearea":
            {
                // Invisible; fills its parent.
                result.W = Size(n, 'x', aw, aw);
                result.H = Size(n, 'y', ah, ah);
                break;
            }
            case "key":
            case "timer":
                break; // no box
            default:
            {
                // fixed and side carriers fill their parent; other containers fit their children
                var packFixed = n.Kind is "fixed" or "side";
                var laid = n.Children.Select(c => Lay(c, innerAW, innerAH, button)).ToList();
                // Children overlap here, so the content size is the largest child, not a sum.
                float contentW = laid.Count == 0 ? 0 : laid.Max(k => k.W), contentH = laid.Count == 0 ? 0 : laid.Max(k => k.H);
                // A button with no content takes its background image's size.
                if (n.Kind == "button" && n.Children.Count == 0 && Img(Styled("background")) is { } bg)
                { contentW = bg.Tex.Width; contentH = bg.Tex.Height; }
                // Fixed and side always take the full available size, ignoring their children.
                result.W = Size(n, 'x', packFixed ? aw : contentW + Pad(n, "left") + Pad(n, "right"), aw);
                result.H = Size(n, 'y', packFixed ? ah : contentH + Pad(n, "top") + Pad(n, "bottom"), ah);
                foreach (var c in laid)
                {
                    if (c.N.Kind is not ("key" or "timer"))
                    {
                        Place(c, result.W - Pad(n, "left") - Pad(n, "right"),
                            result.H - Pad(n, "top") - Pad(n, "bottom"), false, false);
                        c.X += Pad(n, "left");
                        c.Y += Pad(n, "top");
                    }
                    // Key and timer children are still kept, unplaced, so they remain in the tree.
                    result.Kids.Add(c);
                }
                break;
            }
        }
        return result;
    }

    /// <summary>A screen action's selection, read from the engine's own preference and
    /// navigation state: checkboxes and the current page's own file button relate to the
    /// action, not to the node kind or styledata.</summary>
    private bool IsSelectedAction(VnRuntime rt, object? action)
    {
        // Composite action lists (`[SetVariable(name, value), Show(screen)]`) report
        // whether any member stands for the live state.
        if (action is List<object> actions)
            return actions.Any(a => IsSelectedAction(rt, a));
        if (action is not ScreenAction sa) return rt.IsSelected(action);
        switch (sa.Kind)
        {
            case "Preference":
                var pname = sa.Text(0, "");
                var pval = sa.Text(1, "");
                return pname switch
                {
                    "auto-forward" => pval == "enable" ? _auto :
                        pval == "disable" ? !_auto : _auto,
                    "skip" => pval switch { "all" => _settings.SkipUnseen,
                        "seen" => !_settings.SkipUnseen, _ => _skip },
                    "display" => pval is "fullscreen" ? _settings.Fullscreen
                        : pval == "window" ? !_settings.Fullscreen : _settings.Fullscreen,
                    "all mute" or "mute all" => _settings.Mute,
                    _ => false,
                };
            case "Skip":
                return _skip;
            case "Language":
            {
                return Translation.Language == sa.Arg(0) as string;
            }
            case "FilePage":
            {
                return FileSlots.Page == sa.Text(0, "");
            }
            case "ShowMenu":
                // With no argument, ShowMenu stands for the save menu.
                return (sa.Text(0, "save") switch
                {
                    "save" => _mode == Mode.Save,
                    "load" => _mode == Mode.Load,
                    "preferences" => _mode == Mode.Settings,
                    "history" => _mode == Mode.Log,
                    _ => rt.IsScreenShowing(sa.Text(0, "")),
                });
            default:
                return rt.IsSelected(action);
        }
    }

    /// <summary>An action's sensitivity, from the engine's live state: navigation
    /// actions depend on whether there's anything to go back or forward to.</summary>
    private bool IsSensitiveAction(VnRuntime rt, object? action)
    {
        // Unlike selection, a list is sensitive only when every member is.
        if (action is List<object> actions)
            return actions.All(a => IsSensitiveAction(rt, a));
        if (action is not ScreenAction sa) return rt.IsSensitive(action);
        switch (sa.Kind)
        {
            case "Rollback":
                // Rollback is offered only while playing, never from a menu.
                return _rt?.CanRollback == true && _mode == Mode.Playing;
            case "QuickLoad":
                return _saves.Exists("quick-1");
            case "FileLoad":
            {
                // "load-1" resolves to the slot on the current page; numbers as always.
                return FileSlots.Loadable(FileSlots.SlotFromAction(sa));
            }
            case "FileAction":
            {
                // In save mode a slot needs a current event and a screen not opened from the main
                // menu; otherwise the slot must hold a loadable save.
                return _mode == Mode.Save
                    ? _rt?.Current != null && _back != Mode.Title
                    : FileSlots.Loadable(FileSlots.SlotFromAction(sa));
            }
            case "FileDelete":
            {
                return FileSlots.Loadable(FileSlots.SlotFromAction(sa));
            }
            case "FilePageNext" or "FilePagePrevious":
            {
                int dir = sa.Kind == "FilePageNext" ? 1 : -1;
                // Max is absent when the option is missing or not a number; wrap defaults on. Step
                // gives null when there is no page that way.
                int? max = sa.Opt("max", 0) is { } xm && Values.TryNumber(xm, out var xmv)
                    ? (int)xmv : null;
                return FileSlots.Step(dir, max, Values.Truthy(sa.Opt("wrap", 1))) != null;
            }
            case "QuickSave" or "FileSave" or "Skip":
                return _mode == Mode.Playing && _rt?.Current != null;
            case "Return":
                // Return works from any menu mode, and during play only inside a screen event.
                return _rt?.Current is ScreenEvent || _mode != Mode.Playing;
            default:
                return rt.IsSensitive(action);
        }
    }

    /// <summary>An input's live text: the bound value when there is one (`value FieldValue(...)`
    /// / `Preference("display text")`), the last typed text, or the default.</summary>
    private string InputText(UiNode n)
    {
        var rt = ScreenRuntime();
        // A bound value is re-read every frame and takes precedence over typed text.
        if (n.Get("value") is { } v) return rt.ReadInputValue(v, n.Screen);
        return _inputText.TryGetValue(n.Path, out var t) ? t
            : Values.Display(n.Get("default") ?? InputOpt(n, "default") ?? "");
    }

    /// <summary>An input's option (`default=`/`length=`/`allow=`/...): an explicit argument
    /// wins, else the active request's constraint (renpy.input.Input defaults).</summary>
    private string? InputOpt(UiNode n, string key)
    {
        if (n.Get(key) is { } v) return Values.Display(v);
        // Request defaults apply only to the node with id "input" while an input event is active.
        if (n.Id != "input" || _ev is not InputEvent ev) return null;
        return key switch
        {
            "default" => ev.Default,
            "length" => ev.Length?.ToString(),
            "allow" => ev.Allow,
            "exclude" => ev.Exclude,
            "mask" => ev.Mask,
            _ => null,
        };
    }

    /// <summary>Text laid out with the screen's text properties applied as rich-text tags:
    /// font, bold, italic, underline, strikethrough, kerning and outline colour wrap the
    /// text, while size and colour are layout parameters. Style changes between frames
    /// are picked up through the cache key.</summary>
    private RichText LayoutText(UiNode n, string text, float width, Func<string, object?> style)
    {
        float size = Num(style("size"), Theme.TextSize);
        var color = Col(style("color")) ?? Theme.Text;
        string pre = "", post = "";
        // Openers append and closers prepend, so tags nest correctly: bold then italic gives
        // "{b}{i}text{/i}{/b}".
        void Wrap(string open, string close) { pre += open; post = close + post; }
        if (style("font") is string font && font.Length > 0) Wrap("{font=" + font + "}", "{/font}");
        if (Values.Truthy(style("bold"))) Wrap("{b}", "{/b}");
        if (Values.Truthy(style("italic"))) Wrap("{i}", "{/i}");
        if (Values.Truthy(style("underline"))) Wrap("{u}", "{/u}");
        if (Values.Truthy(style("strikethrough"))) Wrap("{s}", "{/s}");
        // The authored kerning is the rendered value.
        float ken = Num(style("kerning"), 0);
        // Invariant culture keeps "." as the decimal separator in the tag, whatever the locale.
        if (ken != 0) Wrap("{k=" + ken.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}", "{/k}");
        if (style("outlines") is List<object> outl && outl.Count > 0
            && outl[0] is List<object> o && o.Count > 1 && o[1] is string oc)
            Wrap("{outlinecolor=" + oc + "}", "{/outlinecolor}");
        else if (style("outline_color") is string oc2)
            Wrap("{outlinecolor=" + oc2 + "}", "{/outlinecolor}");
        var layoutText = pre + text + post;
        var key = $"{layoutText}\u0001{width:0}\u0001{size}\u0001{color.PackedValue}";
        if (_textCache.TryGetValue(key, out var hit)) return hit;
        RichText layout;
        // Width is never below 10, so a collapsed parent still lays out text.
        try { layout = RichText.Layout(layoutText, Math.Max(10, width), size, color, _assets, name => Img(name)?.Tex, int.MaxValue); }
        // A literal `{` that the caller didn't escape reads as an unknown tag; fall back to
        // the raw text rather than failing the whole frame.
        catch (Exception) { layout = RichText.Layout(text.Replace("{", "{{"), Math.Max(10, width), size, color, _assets, _ => null, int.MaxValue); }
        _textCache[key] = layout;
        return layout;
    }

    /// <summary>A text's measured width: its single longest line's advance, the measure
    /// renpy.text.text.Text reports (never a glyph bounding box).</summary>
    private static float RichWidth(RichText t)
        => t.Pieces.Count == 0 ? 0 : t.Pieces.Max(p => p.Pos.X + p.Width(0));
}
