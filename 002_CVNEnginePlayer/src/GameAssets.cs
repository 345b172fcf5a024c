using System;
using System.Collections.Generic;
using System.IO;
using CVNEngine.Project;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StbImageSharp;

namespace CVNEngine.Player;

/// <summary>
/// The textures and fonts one window draws with. Images are read from the game folder as they are
/// first asked for (PNG or JPG, no content pipeline) and kept until the assets are disposed, which
/// a reload does. The fonts are the player's own (DejaVu, in fonts/ beside the program) unless
/// game.yaml names a <c>font</c>, which replaces the regular one.
/// </summary>
public sealed class GameAssets : IDisposable
{
    private readonly GraphicsDevice _gd;
    /// <summary>The game folder; null for the launcher, which has no game.</summary>
    private readonly string? _root;
    private readonly GameProject? _project;
    private readonly Dictionary<string, LoadedTexture?> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FontSystem> _fontFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly FontSystem _mono;

    /// <summary>Window pixels per game pixel: fonts are made at this size (see <see cref="ScaledFont"/>).</summary>
    public float Scale { get; set; } = 1;
    /// <summary>One white pixel, stretched for rectangles.</summary>
    public Texture2D Pixel { get; }
    /// <summary>A white disc, cut into corners for rounded rectangles.</summary>
    public Texture2D Circle { get; }
    public FontSystem Fonts { get; }
    public FontSystem BoldFonts { get; }
    public FontSystem ItalicFonts { get; }
    public FontSystem BoldItalicFonts { get; }

    /// <summary>The launcher's: the player's fonts, and no game folder to read images from.</summary>
    public GameAssets(GraphicsDevice gd) : this(gd, null) { }

    public GameAssets(GraphicsDevice gd, GameProject? project)
    {
        _gd = gd;
        _project = project;
        _root = project?.Root;
        Pixel = new Texture2D(gd, 1, 1);
        Pixel.SetData([Color.White]);
        Circle = MakeCircle(gd, 128);

        // game.yaml's font, relative to the game folder, replaces the regular face only.
        string? gameFont = null;
        if (project?.Config.Font is { Length: > 0 } font)
        {
            gameFont = GamePath(font);
            if (!File.Exists(gameFont)) { Console.Error.WriteLine($"font not found: {font}"); gameFont = null; }
        }
        Fonts = MakeFonts(gameFont, "DejaVuSans.ttf");
        BoldFonts = MakeFonts(null, "DejaVuSans-Bold.ttf");
        ItalicFonts = MakeFonts(null, "DejaVuSans-Oblique.ttf");
        BoldItalicFonts = MakeFonts(null, "DejaVuSans-BoldOblique.ttf");
        _mono = MakeFonts(null, "DejaVuSansMono.ttf");
    }

    public ScaledFont Get(FontSystem fonts, float size) => new(fonts, size, Scale);
    public ScaledFont Font(float size) => Get(Fonts, size);
    public ScaledFont Bold(float size) => Get(BoldFonts, size);
    public ScaledFont Mono(float size) => Get(_mono, size);

    /// <summary>The font file a <c>{font=...}</c> tag names, relative to the game folder; the regular
    /// font when there is no such file.</summary>
    public FontSystem FontFile(string relativePath)
    {
        if (_fontFiles.TryGetValue(relativePath, out var cached)) return cached;
        string? path = GamePath(relativePath);
        if (!File.Exists(path))
        {
            Console.Error.WriteLine($"font not found: {relativePath}");
            return _fontFiles[relativePath] = Fonts;
        }
        return _fontFiles[relativePath] = MakeFonts(path, "DejaVuSans.ttf");
    }

    /// <summary>An image by its tag (<c>show eileen happy</c>), through the game's asset index.</summary>
    public LoadedTexture? Image(string tag)
        => _project?.Assets.ImagePath(tag) is { } file ? ImageByPath(file) : null;

    /// <summary>A PNG or JPG by its path in the game folder, or null when there is none (or it can't be read).</summary>
    public LoadedTexture? ImageByPath(string relativePath)
    {
        if (_files.TryGetValue(relativePath, out var cached)) return cached;
        LoadedTexture? loaded = null;
        string? path = GamePath(relativePath);
        if (File.Exists(path))
        {
            try { loaded = Load(path); }
            catch (Exception e) { Console.Error.WriteLine($"can't read image {relativePath}: {e.Message}"); }
        }
        // A miss is remembered too, so a missing file isn't looked for again every frame.
        return _files[relativePath] = loaded;
    }

    private string? GamePath(string relativePath) => _root == null ? null : Path.Combine(_root, relativePath);

    private LoadedTexture Load(string path)
    {
        ImageResult img;
        using (var stream = File.OpenRead(path))
            img = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
        int n = img.Width * img.Height;
        var alpha = new byte[n];
        var pixels = new Color[n];
        byte[] d = img.Data;
        for (int i = 0; i < n; i++)
        {
            byte a = d[i * 4 + 3];
            alpha[i] = a;
            // Premultiplied, as SpriteBatch's alpha blend expects: (200, 100, 50, 128) becomes (100, 50, 25, 128).
            pixels[i] = new Color(d[i * 4] * a / 255, d[i * 4 + 1] * a / 255, d[i * 4 + 2] * a / 255, a);
        }
        var tex = new Texture2D(_gd, img.Width, img.Height);
        tex.SetData(pixels);
        return new LoadedTexture(tex, alpha);
    }

    /// <summary>A font family: the given file (the game's) first, then the player's file for the glyphs it lacks.</summary>
    private static FontSystem MakeFonts(string? first, string builtin)
    {
        var fonts = new FontSystem();
        if (first != null) fonts.AddFont(File.ReadAllBytes(first));
        fonts.AddFont(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "fonts", builtin)));
        return fonts;
    }

    /// <summary>A white disc with a one-pixel soft edge, premultiplied.</summary>
    private static Texture2D MakeCircle(GraphicsDevice gd, int size)
    {
        var pixels = new Color[size * size];
        float r = size / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Distance from the centre of the pixel to the centre of the disc, against its radius.
                float dx = x + 0.5f - r, dy = y + 0.5f - r;
                float cover = Math.Clamp(r - MathF.Sqrt(dx * dx + dy * dy) + 0.5f, 0, 1);
                pixels[y * size + x] = Color.White * cover;
            }
        var tex = new Texture2D(gd, size, size);
        tex.SetData(pixels);
        return tex;
    }

    public void Dispose()
    {
        Pixel.Dispose();
        Circle.Dispose();
        foreach (var t in _files.Values) t?.Texture.Dispose();
        _files.Clear();
        foreach (var f in _fontFiles.Values)
            if (f != Fonts) f.Dispose();
        _fontFiles.Clear();
        foreach (var f in new[] { Fonts, BoldFonts, ItalicFonts, BoldItalicFonts, _mono }) f.Dispose();
    }
}
