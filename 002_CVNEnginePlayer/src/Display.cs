using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CVNEngine.Player;

/// <summary>
/// Display scaling. Makes the process per-monitor DPI aware, so Windows display
/// scaling (125%/150%) doesn't bitmap-stretch the window into a blurry one.
/// </summary>
public static class Display
{
    /// <summary>Call before any window/GL context exists.</summary>
    public static void MakeDpiAware()
    {
        // SDL reads this when it creates the window, so it is set on every OS before anything
        // else.
        Environment.SetEnvironmentVariable("SDL_WINDOWS_DPI_AWARENESS", "permonitorv2");
        if (!OperatingSystem.IsWindows()) return;
        // Each API is tried in turn, newest first, stopping at the first success; a missing entry
        // point throws and falls through to the next.
        try { if (SetProcessDpiAwarenessContext(new(-4))) return; } catch (Exception) { }  // V2
        try { if (SetProcessDpiAwareness(2) == 0) return; } catch (Exception) { }           // per-monitor
        try { SetProcessDPIAware(); } catch (Exception) { }                                 // system
    }

    /// <summary>Default window size: 16:9 at 70% of the screen (1280x720
    /// fallback), overridable with VN_WINDOW=WxH.</summary>
    public static (int W, int H) DefaultWindowSize()
    {
        var env = Environment.GetEnvironmentVariable("VN_WINDOW");
        // Only the exact "WxH" form is accepted, for example "1600x900"; anything else falls
        // through to the screen-based size.
        if (env != null && env.Split('x') is [var ws, var hs]
            && int.TryParse(ws, out int ew) && int.TryParse(hs, out int eh))
            return (ew, eh);
        try
        {
            var d = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            if (d.Width < 800 || d.Height < 600) return (1280, 720);
            // For example, 1920x1080 gives 1344x756, and 756 fits under the height cap of 864.
            int w = (int)(d.Width * 0.7f), h = w * 9 / 16;
            // On a wide screen the height cap applies. For example, 2560x1080 gives 1792x1008,
            // which is cut to 1536x864.
            if (h > d.Height * 0.8f) { h = (int)(d.Height * 0.8f); w = h * 16 / 9; }
            // The size never goes below 960x540, even if that is more than 70% of a small screen.
            return (Math.Max(960, w), Math.Max(540, h));
        }
        catch (Exception) { return (1280, 720); }
    }

    /// <summary>Make <paramref name="rt"/> exactly w x h physical pixels.</summary>
    public static void Ensure(GraphicsDevice gd, ref RenderTarget2D? rt, int w, int h)
    {
        // Zero or negative sizes become 1, since a render target can't be empty.
        w = Math.Max(1, w); h = Math.Max(1, h);
        // The existing target is reused while it matches, and recreated after a resize or
        // disposal.
        if (rt != null && !rt.IsDisposed && rt.Width == w && rt.Height == h) return;
        rt?.Dispose();
        // PreserveContents keeps the pixels when another render target is bound in between.
        rt = new RenderTarget2D(gd, w, h, false, SurfaceFormat.Color,
                                DepthFormat.None,
                                0, RenderTargetUsage.PreserveContents);
    }

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(nint value);
    [DllImport("shcore.dll")] private static extern int SetProcessDpiAwareness(int value);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
}

/// <summary>An XNA texture plus its alpha, for hit-testing.</summary>
public sealed class LoadedTexture(Texture2D t, byte[]? alpha)
{
    public Texture2D Texture { get; } = t;
    /// <summary>Alpha, w*h bytes; null = fully opaque.</summary>
    public byte[]? Alpha => alpha;

    public bool HitUv(float u, float v)
    {
        // With no alpha data every point is a hit, here and in Hit below.
        if (alpha == null) return true;
        int x = (int)(u * Texture.Width), y = (int)(v * Texture.Height);
        if (x < 0 || y < 0 || x >= Texture.Width || y >= Texture.Height) return false;
        // Only alpha above 32 counts as a hit.
        return alpha[y * Texture.Width + x] > 32;
    }

    public bool Hit(Vector2 screenPos, Rectangle drawnAt)
    {
        if (!drawnAt.Contains(screenPos)) return false;
        if (alpha == null) return true;
        // This maps the screen position into texel space. For example, the middle of a 200 px-wide
        // draw of a 100 px texture gives x = 50.
        int x = (int)((screenPos.X - drawnAt.X) / drawnAt.Width * Texture.Width);
        int y = (int)((screenPos.Y - drawnAt.Y) / drawnAt.Height * Texture.Height);
        if (x < 0 || y < 0 || x >= Texture.Width || y >= Texture.Height) return false;
        return alpha[y * Texture.Width + x] > 32;
    }
}
