using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using StbImageSharp;
using NVorbis;
using NLayer;
using FontStashSharp;
using CVNEngine.Script;
using CVNEngine.Project;
using CVNEngine.Runtime;
using CVNEngine.Saves;

namespace CVNEngine.Player
{
    /// <summary>
    /// The player: opens the project with the runtime, plays it back, handles saves.
    /// </summary>
    public sealed partial class VnGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>The runtime whose script screens are laid out for the current mode, or null when none apply.</summary>
        private VnRuntime? ScreenRuntime()
        {
            // Built once and kept in _titleRt, so the title and its menus share one runtime across
            // frames; it loads persistent save data and is idled before any screen is laid.
            VnRuntime TitleRuntime()
            {
                if (_titleRt == null)
                {
                    _titleRt = _project.CreateRuntime(_saves.LoadPersistent());
                    _titleRt.PrepareIdle();
                }
                return _titleRt;
            }

            // A confirm raised over a menu without its own script screen still needs a runtime to lay it out.
            if (Confirming && HasScreen("confirm") && _mode is not (Mode.Title or Mode.Playing) && MenuScreen() == null)
                return _back != Mode.Title && _rt != null ? _rt : TitleRuntime();
            // A confirm over the title still needs the title runtime even when the project has no
            // main_menu screen.
            if (_mode == Mode.Title)
                return HasScreen("main_menu") || (Confirming && HasScreen("confirm")) ? TitleRuntime() : null;
            if (_mode == Mode.Playing) return _rt;
            if (MenuScreen() == null) return null;
            // Menus opened from a game in progress lay out with the game runtime; opened from the
            // title, or with no game runtime, they use the title one.
            return _back != Mode.Title && _rt != null ? _rt : TitleRuntime();
        }

        /// <summary>The script screen for the open menu, if the project ships one.</summary>
        private string? MenuScreen()
        {
            var name = _mode switch
            {
                Mode.Save => "save",
                Mode.Load => "load",
                Mode.Settings => "preferences",
                Mode.Log => "history",
                _ => null,
            };
            return name != null && HasScreen(name) ? name : null;
        }

        /// <summary>A screen shown by the player itself, reused across frames with fresh arguments.</summary>
        private ScreenState Transient(string name, List<object> args, double zorder)
        {
            // The same ScreenState is returned every frame, so its Stamp and its entry in
            // _screenFades persist; the zorder given on later calls is ignored.
            if (!_transientScreens.TryGetValue(name, out var st))
                _transientScreens[name] = st = new ScreenState { Name = name, Tag = name, Zorder = zorder };
            st.Args = args;
            return st;
        }

        /// <summary>Expand every script screen into boxes and text — the full UI for this frame.</summary>
        private void PrepareScreens()
        {
            static ScreenAction A(string ev) => new(ev, new List<object>(), new Dictionary<string, object?>());

            _laidScreens.Clear();
            _screenModal = false;
            var rt = ScreenRuntime();
            // With the text box hidden in play, no screen is laid at all and stale input keys are
            // dropped.
            if (rt == null || (_mode == Mode.Playing && _hideBox))
            {
                _screenKeys.Clear();
                return;
            }
            // Wrapped text depends on pixel scale, so cached wraps are invalid once it changes.
            if (_textCacheScale != PixelScale) { _textCache.Clear(); _textCacheScale = PixelScale; }
            if (_textCache.Count > 600) _textCache.Clear();               // don't let wrapped strings pile up
            var stack = new List<(ScreenState st, IReadOnlyDictionary<string, object?>? props)>();
            if (_mode == Mode.Title)
            {
                if (HasScreen("main_menu")) stack.Add((Transient("main_menu", new List<object>(), 0), null));
            }
            else if (MenuScreen() is { } menu)
            {
                stack.Add((Transient(menu, new List<object>(), 0), null));
            }
            else if (_mode == Mode.Playing)
            {
                foreach (var s in rt.State.Screens) stack.Add((s, null));
                // A menu's prompt is shown in the say screen like an ordinary line.
                var say = (_ev as SayEvent) ?? (_ev as MenuEvent)?.Prompt;
                if (InNvl && HasScreen("nvl"))
                {
                    // NVL mode: the dialogue accumulates on the screen, menu choices passed alongside it.
                    var me = _ev as MenuEvent;
                    var items = me?.Choices.Select(c => (object?)new Dictionary<string, object?>
                    {
                        ["caption"] = c.Text,
                        ["action"] = new ScreenAction("_choose", new List<object> { (double)c.Index }, new Dictionary<string, object>()),
                        ["chosen"] = false,
                    }).ToList();
                    // Items is null unless the current event is a menu.
                    stack.Add((Transient("nvl", new List<object> { NvlDialogue(), items! }, 0), null));
                    // The nvl screen already carries the current line, so the say screen is
                    // skipped.
                    say = null;
                }
                else if (_ev is SayEvent { Nvl: true } || InNvl)
                    say = null;                                           // NVL `n` lines hide the classic text box
                if (say != null && HasScreen("say"))
                    stack.Add((Transient("say", new List<object> { say.Name, say.Text }, 0), null));
                if (_ev is MenuEvent m && HasScreen("choice") && !InNvl)
                    // Each choice carries its caption and the built-in action that picks it.
                    stack.Add((Transient("choice", new List<object> { m.Choices.Select(c => (object?)new Dictionary<string, object?>
                    {
                        ["caption"] = c.Text,
                        ["action"] = new ScreenAction("_choose", new List<object> { (double)c.Index }, new Dictionary<string, object>()),
                        ["chosen"] = false,
                    }).ToList() }, 0), null));
                if (_ev is InputEvent inp && HasScreen("input"))
                    stack.Add((Transient("input", new List<object> { inp.Prompt }, 0), null));
                if (HasScreen("quick_menu") && _ev is not EndEvent && !_inSplash && QuickMenuOn)
                    stack.Add((Transient("quick_menu", new List<object>(), 100), null));
            }

            // Notify at 900 and confirm at 1000 sort above the quick menu at 100 and the zorder-0
            // screens.
            if (_toastT > 0 && _toast != null && HasScreen("notify"))
                stack.Add((Transient("notify", new List<object> { _toast }, 900), null));
            if (Confirming && HasScreen("confirm"))
                stack.Add((Transient("confirm", new List<object>
                {
                    Script.Translation.Str(_confirmMsg ?? ""),
                    A("_confirm_yes"),
                    A("_confirm_no"),
                }, 1000), null));

            // Lay each screen's tree out into absolute boxes and text (transforms are not applied yet).
            foreach (var (st, props) in stack.OrderBy(x => x.st.Zorder).ThenBy(x => x.st.Stamp))
            {
                // Sorted by zorder, then stamp, so among equal zorders the earlier-shown screen is
                // laid first.
                UiNode root;
                try { root = rt.BuildScreen(st, props); }
                catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); return; }
                // Pruning runs before layout so removed nodes take up no space.
                PruneShowIf(root, rt, false);      // unmount kept nodes whose transform finished
                RaiseDrags(root);
                var ls = new LaidScreen { State = st, Rt = rt, Modal = Values.Truthy(root.Get("modal")) };
                ls.Root = LayRoot(root, st);
                // For example, 0.15 elapsed of a 0.3 transition gives an opacity of 0.5.
                if (_screenFades.TryGetValue(st, out var stf) && stf.FadingIn)   // a captured transition snapshot
                    ls.Fade = Math.Clamp(stf.Elapsed / stf.Duration, 0f, 1f);   //   drawn with its opacity
                _laidScreens.Add(ls);
            }
            // Dismissed screens captured their old frame last draw; play it out now that the new frame is laid.
            foreach (var (st, sf) in _screenFades.ToList())
            {
                // Snapshot transitions were already added through the loop above; here they are
                // only dropped when finished.
                if (sf.FadingIn)
                {
                    if (sf.Elapsed >= sf.Duration) _screenFades.Remove(st);
                    continue;
                }
                // An exit fade runs from 1 down to 0: 0.1 elapsed of 0.4 gives 0.75.
                if (sf.Elapsed >= sf.Duration || sf.ExitLaid == null) { _screenFades.Remove(st); continue; }
                sf.ExitLaid.Fade = 1f - sf.Elapsed / sf.Duration;
                sf.ExitLaid.Leaving = true;
                _laidScreens.Add(sf.ExitLaid);
            }
            // The clock advances after this frame's fades are read, so a new transition is first
            // drawn at elapsed 0.
            foreach (var st in _screenFades.Keys.ToList())                  // the clock: exiting screens too
                _screenFades[st] = _screenFades[st] with { Elapsed = _screenFades[st].Elapsed + _frameDt };
            // Remember this frame's layout, so a screen dismissed next frame can fade out from its
            // last look.
            foreach (var ls in _laidScreens)
                if (!ls.Leaving && _screenFades.TryGetValue(ls.State, out var sf) && sf.FadingIn)
                    _screenFades[ls.State] = sf with { ExitLaid = ls };
            // The player draws this confirm itself, so script screens get no hover or key input
            // and everything beneath is modal.
            if (BuiltinConfirm)
            {
                _prevHover.Clear();
                _screenKeys.Clear();
                _screenModal = true;
                return;
            }
            HandleScreenInput();
            // Set after input handling so a confirm blocks what lies under it even when no screen
            // asked to be modal.
            if (Confirming) _screenModal = true;
        }

        private Laid LayRoot(UiNode root, ScreenState st)
        {
            var area = new Laid { N = root, W = W, H = H };
            foreach (var c in root.Children)
                area.Kids.Add(Place(Lay(c, W, H, null), W, H));
            // Children are placed relative to their parent; this adds each parent's final position
            // down the tree.
            Absolute(area, 0, 0);
            return area;
        }

        private static void Absolute(Laid l, float ox, float oy) { l.X += ox; l.Y += oy; foreach (var k in l.Kids) Absolute(k, l.X, l.Y); }

        // ---- properties ------------------------------------------------------

        private static Place? AsPlace(object? v) => v switch { Place pl => pl, double d => new Place(d, d == Math.Floor(d) && Math.Abs(d) > 1), _ => null };
        private static float Num(object? v, float fb) => Values.TryNumber(v, out var d) ? (float)d : v is Place pl ? (float)pl.Value : fb;
        /// <summary>
        /// Through AsPlace, a whole number beyond ±1 such as 200 gets the second Place flag set, while
        /// 0.5 or 1.0 does not.
        /// </summary>
        private static float Px(object? v, float size, float fb) => AsPlace(v) is { } pl ? (float)pl.Resolve(size) : fb;
        private static Color? Col(object? v) => v is string s ? RichText.ParseColor(s) : null;

        /// <summary>Padding, read from the node's `N_padding` properties.</summary>
        private float Pad(UiNode n, string side) => Num(n.Get(side + "_padding"), 0);

        /// <summary>A node's width or height: from its size, or its content / the parent's when filling.</summary>
        private static float Size(UiNode n, char axis, float content, float avail)
        {
            float v;
            // An explicit size wins over fill. The minimum is applied before the maximum, so with
            // a minimum of 300 and a maximum of 200 the result is 200.
            if (n.Get(axis + "size") is { } sz && AsPlace(sz) is { } pl) v = (float)pl.Resolve(avail);
            else v = Values.Truthy(n.Get(axis + "fill")) ? avail : content;
            if (AsPlace(n.Get(axis + "minimum")) is { } lo) v = Math.Max(v, (float)lo.Resolve(avail));
            if (AsPlace(n.Get(axis + "maximum")) is { } hi) v = Math.Min(v, (float)hi.Resolve(avail));
            return v;
        }

        // ---- positioning (the "absolute" layout) -----------------------------

        /// <summary>Position a laid-out node in its `position` parent by xpos/ypos, anchors and offsets.</summary>
        private Laid Place(Laid c, float areaW, float areaH, bool xOnly = false, bool yOnly = false)
        {
            var n = c.N;
            // The xpos is resolved against the area and the xanchor against the node's own width.
            // xOnly and yOnly leave the other axis as it was.
            if (!yOnly) c.X = Px(n.Get("xpos"), areaW, 0) - Px(n.Get("xanchor"), c.W, 0) + Num(n.Get("xoffset"), 0)
                              + Num(n.Get("left_margin"), 0);
            if (!xOnly) c.Y = Px(n.Get("ypos"), areaH, 0) - Px(n.Get("yanchor"), c.H, 0)
                              + Num(n.Get("yoffset"), 0) + Num(n.Get("top_margin"), 0);
            // A drag is moved by how far it has been dragged.
            if (n.Kind == "drag" && _dragOffset.TryGetValue(NodeKey(n), out var dg)) { c.X += dg.X; c.Y += dg.Y; }
            // The node's `at` transforms offset, fade, zoom and rotate it.
            if (n.At.Count > 0)
            {
                // Applied after positioning: offsets add, alpha multiplies, and zoom and rotate
                // replace.
                var tp = NodeTransform(n);
                if (tp is not null)
                {
                    c.X += (float)tp.XOffset; c.Y += (float)tp.YOffset;
                    c.Alpha *= (float)tp.Alpha;
                    c.Zoom = (float)tp.Zoom;
                    c.Rotate = (float)tp.Rotate;
                }
            }
            return c;
        }

        private static string NodeKey(UiNode n)
        {
            // A named drag is keyed by its screen's name and its drag name; every other node by its path.
            var key = n.Kind == "drag" && n.Get("drag_name") is string dn ? n.Screen?.Name + "#drag:" + dn : n.Path;
            // The stamp prefix keeps a screen shown again from inheriting the state of its
            // previous showing; a named drag keeps its offset even if its path changes.
            return (n.Screen?.Stamp ?? 0) + ":" + key;
        }

        /// <summary>Keep hiding nodes mounted until their hide transform completes.</summary>
        private void PruneShowIf(UiNode n, VnRuntime rt, bool leaving)
        {
            n.Leaving = leaving;
            // Iterates backwards because children are removed in place.
            for (int i = n.Children.Count - 1; i >= 0; i--)
            {
                var c = n.Children[i];
                bool childLeaving = leaving;
                if (c.ShowIf is { } showIfVal)
                {
                    bool now = showIfVal;
                    string key = NodeKey(c);
                    bool found = _showIf.TryGetValue(key, out var rec);
                    if (now)
                    {
                        // Records hold (now, since, fading). A first showing is flagged so it
                        // plays "appear"; a reshow after a hide plays "show".
                        if (!found) _showIf[key] = (true, Clock, true);
                        else if (!rec.now) _showIf[key] = (true, Clock, false);
                    }
                    else
                    {
                        // A node hidden before it was ever seen, or one whose hide already
                        // finished, is removed with no hide transition.
                        if (!found || (!rec.now && rec.fading))                          // never shown, or dismissed
                        { _showIf[key] = (false, Clock, true); n.Children.RemoveAt(i); continue; }
                        // Restarts the clock so the hide transform ages from zero.
                        if (rec.now) _showIf[key] = rec = (false, Clock, false);        // a fresh hide
                        bool goneGfx = true;
                        // If the transform errors, goneGfx stays true and the node is removed.
                        if (c.At.Count > 0) try { goneGfx = rt.ComputeNodeTransformDone(c, Clock - rec.since, "hide"); }
                                            catch (ScriptRuntimeException) { }
                        if (goneGfx || rec.fading) { n.Children.RemoveAt(i); continue; }   // gone (or a second dismiss)
                        // Descendants of a node that is hiding are marked as leaving too.
                        childLeaving = true;
                    }
                }
                PruneShowIf(c, rt, childLeaving);
            }
        }


        /// <summary>A button's hover / selected / insensitive state; all false without a button.</summary>
        private (bool hover, bool selected, bool insensitive) StateOf(UiNode n, Laid? button)
            => button is null ? (false, false, false) : (button.Hover, button.Selected, button.Insensitive);

        /// <summary>
        /// Evaluate a node's `at` transforms at its current age: show_if nodes by their appear / show / hide event,
        /// other nodes by hover / idle, or show before their first hover.
        /// </summary>
        private TransformProps? NodeTransform(UiNode n)
        {
            var rt = ScreenRuntime();
            if (rt is null) return null;
            int stamp = n.Screen?.Stamp ?? 0;
            string key = stamp + ":" + n.Path;

            // show_if entries have a known display age (clock - since); other nodes use the hover-age map.
            // Looked up by NodeKey, as PruneShowIf stores it: a named drag is keyed by its drag name.
            if (n.ShowIf is not null && _showIf.TryGetValue(NodeKey(n), out var siRec))
            {
                // Under show_if, a node plays "appear" on its first showing, "show" when reshown,
                // and "hide" while hiding.
                string eventKey = siRec.now ? (siRec.fading ? "appear" : "show") : "hide";
                try { return rt.ComputeNodeTransform(n, Clock - siRec.since, eventKey); }
                catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); return null; }
            }

            string evKey;
            // Until the hover marker exists for this node, it plays its "show" transform.
            if (_hoverSince.TryGetValue(key + "#evt", out _))
                evKey = _prevHover.Contains(n.Path) ? "hover" : "idle";
            else
                evKey = "show";

            float since;
            // The first evaluation stamps the current clock, so a node's transform starts at age
            // zero.
            if (!_hoverSince.TryGetValue(key, out float hs)) { _hoverSince[key] = since = Clock; }
            else since = hs;
            try { return rt.ComputeNodeTransform(n, Clock - since, evKey); }
            catch (ScriptRuntimeException ex) { ShowRuntimeError(ex); return null; }
        }
    }
}
