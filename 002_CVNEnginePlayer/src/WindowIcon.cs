using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using StbImageSharp;

namespace CVNEngine.Player;

/// <summary>
/// The window's icon, set through SDL (MonoGame has no call for it): a game's own PNG, or the
/// player's icon.png beside the program.
/// </summary>
public static class WindowIcon
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CreateRgbSurfaceFrom(nint pixels, int width, int height, int depth, int pitch,
                                               uint rMask, uint gMask, uint bMask, uint aMask);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetWindowIcon(nint window, nint surface);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeSurface(nint surface);

    public static void Set(GameWindow window, string? iconFile = null)
    {
        string file = iconFile ?? Path.Combine(AppContext.BaseDirectory, "icon.png");
        try
        {
            ImageResult img;
            using (var stream = File.OpenRead(file))
                img = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            nint sdl = LoadSdl();
            var create = Marshal.GetDelegateForFunctionPointer<CreateRgbSurfaceFrom>(NativeLibrary.GetExport(sdl, "SDL_CreateRGBSurfaceFrom"));
            var setIcon = Marshal.GetDelegateForFunctionPointer<SetWindowIcon>(NativeLibrary.GetExport(sdl, "SDL_SetWindowIcon"));
            var free = Marshal.GetDelegateForFunctionPointer<FreeSurface>(NativeLibrary.GetExport(sdl, "SDL_FreeSurface"));
            // The bytes are R, G, B, A in memory, so the masks read them as one 32-bit word of the machine's order.
            bool le = BitConverter.IsLittleEndian;
            var pin = GCHandle.Alloc(img.Data, GCHandleType.Pinned);
            try
            {
                nint surface = create(pin.AddrOfPinnedObject(), img.Width, img.Height, 32, img.Width * 4,
                                      le ? 0x000000FFu : 0xFF000000u, le ? 0x0000FF00u : 0x00FF0000u,
                                      le ? 0x00FF0000u : 0x0000FF00u, le ? 0xFF000000u : 0x000000FFu);
                if (surface == 0) return;
                // SDL copies the picture, so the surface goes straight away.
                setIcon(window.Handle, surface);
                free(surface);
            }
            finally { pin.Free(); }
        }
        catch (Exception e)
        {
            // Only the icon is lost: the window works without it.
            Console.Error.WriteLine($"can't set the window icon from {file}: {e.Message}");
        }
    }

    /// <summary>The SDL2 that MonoGame ships for each system (or the system's own).</summary>
    private static nint LoadSdl()
    {
        string name = OperatingSystem.IsWindows() ? "SDL2.dll"
                    : OperatingSystem.IsMacOS() ? "libSDL2-2.0.0.dylib"
                    : "libSDL2-2.0.so.0";
        return NativeLibrary.Load(name, typeof(Microsoft.Xna.Framework.Game).Assembly, null);
    }
}
