/*
 * Shared palette, corner radius and font sizes for the player's UI, kept as mutable static fields
 * so any code can read or retune them at run time.
 */
using Microsoft.Xna.Framework;

namespace CVNEngine.Player;

public static class Theme
{
	public static Color Background = new(0x20, 0x20, 0x20);
	public static Color Sidebar = new(0x27, 0x27, 0x27);
	public static Color Surface = new(0x2d, 0x2d, 0x2d);
	public static Color SurfaceHover = new(0x3a, 0x3a, 0x3a);
	public static Color Panel = new(0x1a, 0x1a, 0x1a);
	/// <summary>
	/// A 0–1 opacity value kept apart from the opaque Panel color.
	/// </summary>
	public static float PanelAlpha = 0.86f;
	public static Color Text = new(0xe4, 0xe4, 0xe4);
	public static Color Dim = new(0x96, 0x96, 0x96);
	public static Color Accent = new(0x60, 0x9c, 0xd4);
	public static Color AccentHover = new(0x78, 0xb0, 0xe2);
	public static Color Danger = new(0xd6, 0x70, 0x68);
	public static Color Success = new(0x78, 0xb4, 0x82);
	public static Color Ice = new(0x96, 0xba, 0xde);

	public static int Radius = 6;

	public static float TextSize = 34;
	public static float NameSize = 34;
	public static float ButtonSize = 28;
	public static float SmallSize = 22;
}
