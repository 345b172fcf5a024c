using System;
using System.Collections.Generic;
using CVNEngine.Runtime;
using CVNEngine.Script;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CVNEngine.Player;

public sealed partial class VnGame : Microsoft.Xna.Framework.Game
{
    private sealed partial record DrawCmd { }

    // An image flattened to a texture, with the transform still to apply when it is drawn.
    private sealed record Flat(Texture2D Tex, TransformProps? Inner);

    // A screen node laid out at its resolved position and size.
    private sealed class Laid
    {
        /// <summary>
        /// null! only silences the nullable warning; N must be set before the node is used.
        /// </summary>
        public UiNode N = null!;
        public float X, Y, W, H;
        public RichText? Text; public bool Interactive, Hover, Selected, Insensitive;
        public object? Action;
        public float Rotate;
        public float ContentH;
        public bool IsWhat;
        public readonly List<Laid> Kids = new();
        /// <summary>
        /// X and Y are truncated but width and height round up, so W = 10.2 gives a width of 11.
        /// </summary>
        public Rectangle Rect => new((int)X, (int)Y, (int)Math.Ceiling(W), (int)Math.Ceiling(H));
        /// <summary>
        /// Half-open test: the right and bottom edges are excluded, so two nodes sharing an edge
        /// never both contain the same point.
        /// </summary>
        public bool Contains(Vector2 p) => p.X >= X && p.X < X + W && p.Y >= Y && p.Y < Y + H;
        public float TextShown = float.MaxValue;
        /// <summary>
        /// Both start at 1, the neutral value for a multiplier.
        /// </summary>
        public float Alpha = 1, Zoom = 1;
    }

    private sealed class LaidScreen
    {
        public ScreenState State = null!;
        public Laid Root = null!;
        public bool Modal, Leaving;
        public VnRuntime? Rt;
        public float Fade = 1;
    }

    // A screen image flattened to a texture. Loaded (for pixel masks) only when it came from a file.
    private sealed record ScreenImg(Texture2D Tex, LoadedTexture? Loaded = null, TransformProps? Inner = null);

    /// <summary>A drag in flight on a screen.</summary>
    private sealed class DragState
    {
        public LaidScreen Screen = null!;
        public string Key = "", Path = "";
        public Vector2 StartMouse, StartOffset;
        public bool Moved;
    }

    /// <summary>A text layout, cached for the say event it was laid out for.</summary>
    private sealed record RichFor(SayEvent Say, RichText Layout);
}
