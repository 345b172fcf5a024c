using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CVNEngine.Script;
using FontStashSharp;

namespace CVNEngine.Player
{
    /// <summary>Laid-out in-game text (RPGM TextCore parity).  Build once with
    /// <see cref="Layout"/>; draw it (possibly partially) each frame.  Images
    /// decode on the game thread, so <c>{image}</c> loads are resolved through a
    /// callback at build time.</summary>
    public sealed class RichText
    {
        public List<Piece> Pieces { get; } = new();
        public List<Stop> Stops { get; } = new();      // after shown char i → stop
        public List<float> Cps { get; } = new();       // per shown char ({cps})
        public int Length { get; private set; }        // shown-character count
        /// <summary>
        /// -1 means no {fast} tag appeared.
        /// </summary>
        public int FastAt { get; private set; } = -1;  // first char the skip forces
        public bool NoWait { get; private set; }
        /// <summary>Block height, for centring.</summary>
        public float Height { get; private set; }

        /// <summary>A whole quad, visible or not (empty text for an image).
        /// <c>Outline</c> is the {outlinecolor} colour: each glyph is
        /// drawn eight times shifted by a sixteenth of its size (at least a pixel).</summary>
        public sealed record Piece(string Text, Vector2 Pos, ScaledFont? Font, float Size,
            Color Color, float Alpha, bool Underline, bool Strike, Color? Outline,
            string? Link, int Start, Texture2D? Image, Vector2 ImageSize, float Kerning)
        {
            /// <summary>
            /// An image takes exactly one shown-character slot.
            /// </summary>
            public int Length => Image != null ? 1 : Text.Length;
            public float Width(float extra = 0) =>
                Image != null ? ImageSize.X
                : Font!.Value.MeasureString(Text).X + Kerning * Text.Length;   // plus {k}
        }

        /// <summary>
        /// An explicit {font} overrides the bold and italic family choice.
        /// </summary>
        private static ScaledFont FontFor(Style s, GameAssets a) =>
            a.Get(s.Font ?? (s.B && s.I ? a.BoldItalicFonts
                           : s.B ? a.BoldFonts
                           : s.I ? a.ItalicFonts : a.Fonts), s.Size);

        // ---- layout -----------------------------------------------------

        public static RichText Layout(string text, float width, float size, Color color,
                                      GameAssets assets, Func<string, Texture2D> image,
                                      int stopAfter = int.MaxValue)
        {
            var rt = new RichText();
            var atoms = new List<Atom>();
            var stack = new Stack<(string Name, Style Saved)>();
            var st = new Style { Color = color, Size = size, Alpha = 1f };
            int idx = 0;

            void AddChars(string s)
            {
                // Ruby text becomes a single atom that WidthOf sizes at 0, so it never wraps and
                // takes no horizontal room.
                if (st.Rt > 0)                        // inside {rt}: one unbreakable run
                {
                    atoms.Add(new Atom(s, st, idx, false, false, null, 0, 0));
                    for (int k = 0; k < s.Length; k++) rt.Cps.Add(st.Cps);
                    idx += s.Length;
                    return;
                }
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '\n') { atoms.Add(new Atom("", st, idx, false, true, null, 0, 0)); idx++; rt.Cps.Add(st.Cps); continue; }
                    if (c == ' ') { atoms.Add(new Atom(" ", st, idx, true, false, null, 0, 0)); idx++; rt.Cps.Add(st.Cps); continue; }
                    int e = i; while (e < s.Length && s[e] != ' ' && s[e] != '\n') e++;
                    string word = s[i..e];
                    atoms.Add(new Atom(word, st, idx, false, false, null, 0, 0));
                    for (int k = 0; k < word.Length; k++) rt.Cps.Add(st.Cps);
                    idx += word.Length;
                    i = e - 1;
                }
            }
            // An image is scaled to a height of Size * 1.2, keeping its aspect: at size 20, a
            // 64x32 image is 24 * 64 / 32 = 48 wide. Math.Max guards against a zero height.
            float WidthOf(Atom a) => a.Style.Rt > 0 ? 0
                : a.Image != null ? a.Style.Size * 1.2f * a.Image.Width / Math.Max(1, a.Image.Height)
                : a.HSpace > 0 ? a.HSpace : FontFor(a.Style, assets).MeasureString(a.Text).X + a.Style.K * a.Text.Length;

            var lines = new List<List<(Atom A, float W)>>();
            var extraV = new List<float>();                  // per line: {vspace} before it
            var line = new List<(Atom A, float W)>();
            float x = 0, pendingV = 0;
            void EndLine() { lines.Add(line); extraV.Add(pendingV); pendingV = 0; line = new(); x = 0; }

            int rbCount = 0;
            bool done = false;
            foreach (var tok in TextTags.Parse(text))
            {
                if (done) break;
                if (tok is TextRun tr) { AddChars(tr.Text); continue; }
                if (tok is TextClose tc)
                {
                    while (stack.Count > 0)
                    {
                        // Each entry holds the style from before its tag, so popping restores that
                        // style; a close with no matching open tag pops everything back to the
                        // style before the oldest open tag.
                        var (name, saved) = stack.Pop();
                        st = saved;
                        if (name == tc.Name) break;
                    }
                    continue;
                }
                if (tok is not TextTag tag) continue;
                // Pushed before the switch so the saved style is the one in effect before this
                // tag.
                if (TextTags.Paired.Contains(tag.Name)) stack.Push((tag.Name, st));
                switch (tag.Name)
                {
                    case "b":
                        st.B = true;
                        break;
                    case "rb":   // ruby base: gets its own span (RPGM TextTag.TextAreaGroup)
                        // Ids start at 1, and 0 means the text is not ruby base.
                        st.Rb = ++rbCount;
                        break;
                    case "rt":   // ruby text: small, placed over the matching base group
                        // {rt} pairs with the most recent {rb} id; with no {rb} yet it takes id 1,
                        // which then usually has no span and falls back to the current x.
                        st.Rt = Math.Max(1, rbCount);
                        st.Size *= 0.5f;
                        break;
                    case "i":
                        st.I = true;
                        break;
                    case "u":
                        st.U = true;
                        break;
                    case "s":
                        st.S = true;
                        break;
                    case "plain":
                        st.B = st.I = st.U = st.S = false;
                        break;
                    case "color":
                        st.Color = ParseColor(tag.Value) ?? st.Color;
                        break;
                    case "outlinecolor":
                        st.Outline = ParseColor(tag.Value);
                        break;
                    case "size":
                        st.Size = Relative(tag.Value, st.Size);
                        break;
                    case "alpha":
                        // Relative changes are clamped to the range 0 to 1.
                        st.Alpha = Math.Clamp(Relative(tag.Value, st.Alpha), 0, 1);
                        break;
                    case "k":
                        st.K = Relative(tag.Value, st.K);
                        break;
                    case "font":
                        // {font} with no value goes back to the family chosen by bold and italic.
                        st.Font = tag.Value == null ? null : assets.FontFile(tag.Value);
                        break;
                    case "a":
                        // A valueless {a} still gives a non-null link, so the text is underlined
                        // and can be hovered.
                        st.Link = tag.Value ?? "";
                        break;
                    case "cps":
                        {
                            var v = tag.Value ?? "";
                            // A "*n" value is stored negated as a multiplier (a bare "*" gives
                            // -1); a bare number sets the speed; a missing or unparseable value
                            // gives 0.
                            st.Cps = v.StartsWith('*') ? -Num(v[1..], 1f) : Num(v, 0f);
                            break;
                        }
                    case "w":
                        // A {w} stop uses no character slot; Seconds is null when the tag has no
                        // value and 0 when the value does not parse.
                        rt.Stops.Add(new Stop(idx, tag.Value != null ? Num(tag.Value, 0) : null));
                        break;
                    case "p":   // pause ends the page: wait, then a fresh page
                        rt.Stops.Add(new Stop(idx, tag.Value != null ? Num(tag.Value, 0) : null));
                        atoms.Add(new Atom("", st, idx, false, true, null, 0, 0));
                        idx++; rt.Cps.Add(st.Cps);
                        break;
                    case "nw":
                        rt.NoWait = true;
                        break;
                    case "fast":
                        rt.FastAt = idx;
                        break;
                    case "done":
                        // Everything after {done} is discarded, and Length counts only the
                        // characters before it.
                        done = true;
                        break;
                    case "clear":
                        atoms.Add(new Atom("", st, idx, false, true, null, 0, 0));
                        idx++; rt.Cps.Add(st.Cps);
                        break;
                    case "space":
                        atoms.Add(new Atom("", st, idx, true, false, null, Num(tag.Value, 0), 0));
                        break;
                    case "vspace":
                        atoms.Add(new Atom("", st, idx, false, true, null, 0, Num(tag.Value, 0)));
                        break;
                    case "image":
                        // A null result from the callback adds nothing and uses no character slot.
                        var img = tag.Value is null ? null : image(tag.Value);
                        if (img != null) { atoms.Add(new Atom("", st, idx, false, false, img, 0, 0)); idx++; rt.Cps.Add(st.Cps); }
                        break;
                }
            }
            // Every idx increment above also appends one Cps entry, so Cps.Count equals Length.
            rt.Length = idx;

            // wrap
            for (int ai = 0; ai < atoms.Count; ai++)
            {
                var a = atoms[ai];
                if (a.Break)
                {
                    // A {vspace} arriving on an empty line ends nothing; otherwise it ends the
                    // current line like \n, first, so its height goes before the next line.
                    if (a.VSpace == 0 || line.Count > 0) EndLine();
                    pendingV += a.VSpace;              // {vspace} grows the next line (RPGM)
                    continue;
                }
                // Plain spaces are dropped at the start of every line but the first, after wraps
                // and after explicit breaks alike; {space} gaps are kept.
                if (a.Space && a.HSpace == 0 && line.Count == 0 && lines.Count > 0) continue; // no leading break space
                float wordWidth = 0;  // word-wise wrap: fit the next whole word
                int j = ai;
                // A word can span several atoms when a tag changes style mid-word, so the width of
                // the whole run up to the next space or break is measured before wrapping.
                while (j < atoms.Count && !atoms[j].Space && !atoms[j].Break) { wordWidth += WidthOf(atoms[j]); j++; }
                // Only a space atom reaches this point with j == ai; spaces never force a wrap,
                // even when they overflow.
                if (j == ai) { float aw0 = WidthOf(a); line.Add((a, aw0)); x += aw0; continue; }
                // The x > 0 test places a word wider than the whole line on an empty line anyway,
                // so the loop always makes progress.
                if (x + wordWidth > width && x > 0)
                {
                    if (line.Count > 0 && line[^1].A.Space && line[^1].A.HSpace == 0) line.RemoveAt(line.Count - 1);
                    EndLine();
                }
                for (int q = ai; q < j; q++) { float qw = WidthOf(atoms[q]); line.Add((atoms[q], qw)); x += qw; }
                ai = j - 1;                            // resume after the word
            }
            // There is always at least one line, so even empty text has a height of size * 1.4.
            if (line.Count > 0 || lines.Count == 0) EndLine();

            // emit pieces.  Ruby: each {rb} base group spans its
            // characters; the matching {rt} phrase is centred over that span.
            float yy = 0;
            for (int li = 0; li < lines.Count; li++)
            {
                var row = lines[li];
                // Ruby is excluded from the line height; an empty line uses the base size.
                float h = row.Count == 0 ? size : row.Where(p => p.A.Style.Rt == 0).Select(p => p.A.Style.Size).DefaultIfEmpty(size).Max();
                yy += extraV[li];                         // {vspace} line spacing
                // The ruby row is reserved above the line: with an {rt} at size 12, 13.8 pixels are
                // added.
                float rh = row.Where(p => p.A.Style.Rt > 0).Select(p => p.A.Style.Size * 1.15f).DefaultIfEmpty(0).Max();
                yy += rh;
                float xx = 0;
                var span = new Dictionary<int, (float X0, float X1)>();  // {rb} id → x extent
                foreach (var (a, w0) in row) if (a.Style.Rb > 0 && a.Style.Rt == 0)
                    {
                        // Atoms are matched by reference, and every atom sharing an {rb} id on this
                        // row widens that id's span.
                        float before = row.TakeWhile(p => !ReferenceEquals(p.A, a)).Sum(p => p.W);
                        span[a.Style.Rb] = span.TryGetValue(a.Style.Rb, out var e) ? (Math.Min(e.X0, before), Math.Max(e.X1, before + w0)) : (before, before + w0);
                    }
                foreach (var (a, aw) in row)
                {
                    if (a.Style.Rt > 0)
                    {
                        var f = FontFor(a.Style, assets);
                        float tw = f.MeasureString(a.Text).X;
                        // With no matching base span on this row, the ruby is centred at the
                        // current x.
                        var (g0, g1) = span.TryGetValue(a.Style.Rt, out var e2) ? e2 : (xx, xx);
                        rt.Pieces.Add(new(a.Text, new((g0 + g1) / 2 - tw / 2, yy - a.Style.Size * 1.1f), f, a.Style.Size, a.Style.Color, a.Style.Alpha, false, false, a.Style.Outline, a.Style.Link, a.Start, null, Vector2.Zero, a.Style.K));
                        continue;
                    }
                    // Smaller text moves down toward a common baseline: with h 30 and size 20, it
                    // drops 8.5 pixels.
                    float gy = (h - a.Style.Size) * 0.85f;            // shared baseline
                    if (a.Image != null)
                        rt.Pieces.Add(new("", new(xx, yy + (h * 1.3f - a.Style.Size * 1.2f) / 2),
                            null, a.Style.Size, Color.White, a.Style.Alpha, false, false, null, a.Style.Link, a.Start,
                            a.Image, new(aw, a.Style.Size * 1.2f), 0));
                    else if (a.Text.Length > 0)
                        rt.Pieces.Add(new(a.Text, new(xx, yy + gy), FontFor(a.Style, assets), a.Style.Size,
                            a.Style.Color, a.Style.Alpha, a.Style.U || a.Style.Link != null,
                            a.Style.S, a.Style.Outline, a.Style.Link, a.Start, null, Vector2.Zero, a.Style.K));
                    xx += aw;
                }
                yy += h * 1.4f;
            }
            rt.Height = yy;
            return rt;
        }

        // ---- tag values (RPGM's RichTextParser parameter forms) ----------

        static float Num(string? v, float fallback) =>
            float.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : fallback;

        /// <summary>RPGM number parameters take a sign: "+3" and "-2" adjust
        /// the current value, "*2" scales it, a bare "3" sets it.</summary>
        static float Relative(string? v, float current)
        {
            if (string.IsNullOrEmpty(v)) return current;
            // An unparseable number after "+" adds 0, after "*" scales by 1, and a bare
            // unparseable value keeps the current one.
            return v[0] == '+' ? current + Num(v[1..], 0)
                 : v[0] == '-' ? current - Num(v[1..], 0)
                 : v[0] == '*' ? current * Num(v[1..], 1)
                 : Num(v, current);
        }

        /// <summary>{color} takes a hex string "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".</summary>
        public static Color? ParseColor(string? hex)
        {
            if (string.IsNullOrEmpty(hex) || hex[0] != '#') return null;
            var h = hex[1..];
            // "#abc" expands to "aabbcc", and "#abcd" to "aabbccdd".
            if (h.Length is 3 or 4) h = string.Concat(h.Select(c => $"{c}{c}"));
            if (h.Length is not (6 or 8)) return null;
            try
            {
                byte r = Convert.ToByte(h[..2], 16), g = Convert.ToByte(h[2..4], 16), b = Convert.ToByte(h[4..6], 16);
                byte a = h.Length == 8 ? Convert.ToByte(h[6..8], 16) : (byte)255;
                // Multiplying scales all four channels, so "#FF000080" gives roughly (128, 0, 0,
                // 128).
                return new Color(r, g, b) * (a / 255f);
            }
            catch (FormatException) { return null; }
        }

        // Playback ----------------------------------------------------------

        /// <summary>The stop that follows once <c>passed</c> stops are done, or null.</summary>
        public Stop? NextStop(int passed) => passed < Stops.Count ? Stops[passed] : null;

        /// <summary>Draws the revealed portion at <c>origin</c>; returns the
        /// link under the mouse, if any.</summary>
        public string? Draw(SpriteBatch batch, Texture2D pixel, Vector2 origin,
                            float shown, Vector2 mouse, Color linkHover, float fade = 1f)
        {
            string? hovered = null;
            foreach (var p in Pieces)
            {
                // Only fully revealed links can be hovered; when hit boxes overlap, the last piece
                // wins.
                if (p.Link != null && shown >= p.Start + p.Length)
                {
                    var r = new RectangleF(origin.X + p.Pos.X, origin.Y + p.Pos.Y, p.Width(), p.Size * 1.3f);
                    if (r.Contains(mouse)) hovered = p.Link;
                }
            }
            foreach (var p in Pieces)
            {
                // This is the number of revealed characters of this piece: with Start 10 and shown
                // 13.7, it is 3, capped at Length.
                int n = (int)Math.Min(p.Length, Math.Floor(shown) - p.Start);
                if (n <= 0) continue;
                var pos = origin + p.Pos;
                float a = p.Alpha * fade;
                if (p.Image != null)
                {
                    batch.Draw(p.Image, new Rectangle((int)pos.X, (int)pos.Y, (int)p.ImageSize.X, (int)p.ImageSize.Y),
                               Color.White * a);
                    continue;
                }
                // Links compare by string, so every piece of the same link lights up together.
                var col = (p.Link != null && p.Link == hovered ? linkHover : p.Color) * a;
                var s = p.Text[..n];
                // Outline: the glyph is redrawn in the outline colour, shifted
                // in each of the eight directions by a sixteenth of the size
                // (at least a pixel), under the main pass.
                if (p.Outline is { } oc)
                {
                    // At size 32 the offset is 2 pixels; at size 12 it stays at 1.
                    float o = Math.Max(1f, p.Size / 16f);
                    for (int ox = -1; ox <= 1; ox++)
                        for (int oy = -1; oy <= 1; oy++)
                            if (ox != 0 || oy != 0)
                                DrawRun(batch, p, s, pos + new Vector2(ox * o, oy * o), oc * a);
                }
                // Per-character advance adds {k} on top of the measured glyphs.
                float advanced = DrawRun(batch, p, s, pos, col);
                // The width is the advance of the revealed text, so the underline grows with the
                // reveal. Its thickness is Size / 18, at least 1 pixel.
                if (p.Underline)
                    batch.Draw(pixel, new Rectangle((int)pos.X, (int)(pos.Y + p.Size * 1.12f),
                                                    (int)advanced, Math.Max(1, (int)(p.Size / 18))), col);
                if (p.Strike)
                    batch.Draw(pixel, new Rectangle((int)pos.X, (int)(pos.Y + p.Size * 0.62f),
                                                    (int)advanced, Math.Max(1, (int)(p.Size / 18))), col);
            }
            return hovered;
        }

        /// <summary>Draws a run with {k} spacing; returns the advance.</summary>
        static float DrawRun(SpriteBatch batch, Piece p, string text, Vector2 pos, Color color)
        {
            // With no {k}, the whole run is drawn in one call; otherwise each character is drawn
            // and measured on its own.
            if (p.Kerning == 0)
            {
                p.Font!.Value.DrawText(batch, text, pos, color);
                return p.Font.Value.MeasureString(text).X;
            }
            float x = 0;
            foreach (char ch in text)
            {
                string one = ch.ToString();
                p.Font!.Value.DrawText(batch, one, pos + new Vector2(x, 0), color);
                x += p.Font.Value.MeasureString(one).X + p.Kerning;
            }
            return x;
        }

        /// <summary>Visible-character count of a raw string (for default readout).</summary>
        public static int VisibleLength(string text)
        {
            int n = 0;
            foreach (var t in TextTags.Parse(text))
                if (t is TextRun r) n += r.Text.Length;
                else if (t is TextTag g && (g.Name is "p" or "clear" or "image")) n++;
            return n;
        }

        // -------------------------------------------------------------------

        private sealed record Atom(string Text, Style Style, int Start, bool Space, bool Break, Texture2D? Image, float HSpace, float VSpace);
        private struct Style { public bool B, I, U, S; public Color Color; public float Size; public FontStashSharp.FontSystem? Font; public float Alpha, K; public Color? Outline; public string? Link; public float Cps; public int Rb, Rt; }
        public sealed record Stop(int At, float? Seconds);
        private readonly record struct RectangleF(float X, float Y, float W, float H)
        {
            /// <summary>
            /// The edges count as inside.
            /// </summary>
            public bool Contains(Vector2 v) => v.X >= X && v.X <= X + W && v.Y >= Y && v.Y <= Y + H;
        }
    }
}
