using System;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CVNEngine.Player;

/// <summary>
/// A font at a size in game pixels, rasterised at the size it really covers on screen.
///
/// Everything is drawn in game pixels through a batch scaled by <see cref="GameAssets.Scale"/>, so a
/// glyph made at the game size would be stretched and blurred. The glyphs are made at the window's
/// size instead and drawn shrunk by the same factor, which the batch then undoes.
/// </summary>
public readonly struct ScaledFont
{
    private readonly SpriteFontBase _font;
    /// <summary>Game pixels per rasterised pixel.</summary>
    private readonly float _drawScale;

    public ScaledFont(FontSystem fonts, float size, float scale)
    {
        // Whole device pixels, so resizing the window doesn't leave a glyph cache for every fraction.
        // For example, size 34 at scale 0.667 is made at 23 pixels and drawn at 34 / 23.
        float px = Math.Max(1, MathF.Round(size * scale));
        _font = fonts.GetFont(px);
        _drawScale = size / px;
    }

    /// <summary>The text's extent in game pixels.</summary>
    public Vector2 MeasureString(string text) => _font.MeasureString(text) * _drawScale;

    public void DrawText(SpriteBatch batch, string text, Vector2 position, Color color)
        => _font.DrawText(batch, text, position, color, scale: new Vector2(_drawScale));
}
