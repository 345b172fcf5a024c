/*
 * Models ATL-style transform state and the easing math used to animate it. Place holds one
 * coordinate, either as a fraction of a screen size or as an absolute value. TransformProps
 * gathers the render properties of one displayable and can be copied or blended between two
 * states. Atl lists the recognised property and warper names and maps linear progress from 0 to 1
 * onto an eased curve through Warp. Warp's result is a fraction that can serve as the t argument
 * of TransformProps.Lerp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CVNEngine.Script;
namespace CVNEngine.Script;

/// <summary>
/// Abs false means Value is a fraction of the size passed to Resolve, for example Place(0.5,
/// false).Resolve(1280) gives 640.
/// </summary>
public readonly record struct Place(double Value, bool Abs)
{
    // Resolve against a screen size: relative needs it, absolute ignores it.
    public double Resolve(double size) => Abs ? Value : Value * size;

    /// <summary>
    /// Raw values are blended whatever their flags are, and the result always takes b's flag, so
    /// a=(0.5, relative) and b=(100, absolute) at t=0.5 give (50.25, absolute).
    /// </summary>
    public static Place Lerp(Place a, Place b, double t) =>
        new(a.Value + (b.Value - a.Value) * t, b.Abs);
}

// Mutable render properties.
public sealed class TransformProps
{
    /// <summary>
    /// Defaults place the object centred horizontally with its bottom edge on the bottom of the
    /// screen.
    /// </summary>
    public Place XPos = new(0.5, false), YPos = new(1, false);
    public Place XAnchor = new(0.5, false), YAnchor = new(1, false);
    public double XOffset, YOffset, Zoom = 1, XZoom = 1, YZoom = 1, Alpha = 1;
    public double Rotate, Blur;
    /// <summary>
    /// Null means no explicit size has been set.
    /// </summary>
    public double? XSize, YSize;
    public double[] Crop;          // left,top,width,height
    public bool CropRel;
    public bool Additive;
    public object Child;

    public TransformProps Clone()
    {
        // MemberwiseClone is shallow, so Crop needs its own copy or both objects would share one
        // array; Child is still shared by reference.
        var copy = (TransformProps)MemberwiseClone();
        copy.Crop = Crop?.ToArray();
        return copy;
    }

    /// <summary>
    /// t is not clamped here, so values outside 0 to 1 extrapolate past x or y.
    /// </summary>
    internal static double LerpValue(double x, double y, double t) => x + (y - x) * t;

    public static TransformProps Lerp(TransformProps a, TransformProps b, double t)
    {
        // Starting from a copy of b means fields not blended below, such as CropRel and Additive,
        // take b's values at every t.
        var o = b.Clone();
        o.XPos = Place.Lerp(a.XPos, b.XPos, t);
        o.YPos = Place.Lerp(a.YPos, b.YPos, t);
        o.XAnchor = Place.Lerp(a.XAnchor, b.XAnchor, t);
        o.YAnchor = Place.Lerp(a.YAnchor, b.YAnchor, t);
        o.XOffset = LerpValue(a.XOffset, b.XOffset, t);
        o.YOffset = LerpValue(a.YOffset, b.YOffset, t);
        o.Zoom = LerpValue(a.Zoom, b.Zoom, t);
        o.XZoom = LerpValue(a.XZoom, b.XZoom, t);
        o.YZoom = LerpValue(a.YZoom, b.YZoom, t);
        o.Alpha = LerpValue(a.Alpha, b.Alpha, t);
        o.Rotate = LerpValue(a.Rotate, b.Rotate, t);
        o.Blur = LerpValue(a.Blur, b.Blur, t);
        // If only one side has a size, no blending happens and the result keeps b's value, which
        // may be null.
        if (a.XSize is double xa && b.XSize is double xb) o.XSize = LerpValue(xa, xb, t);
        if (a.YSize is double ya && b.YSize is double yb) o.YSize = LerpValue(ya, yb, t);
        // Zip stops at the shorter array, so crops of unequal length give a shorter result.
        if (a.Crop != null && b.Crop != null)
            o.Crop = a.Crop.Zip(b.Crop, (x, y) => LerpValue(x, y, t)).ToArray();
        // A Displayable/Drawable can't be interpolated; jump at the end.
        o.Child = t < 1 ? a.Child : b.Child;
        return o;
    }

    public static TransformProps TopLeft() => new()
    {
        XPos = new(0, false),
        YPos = new(0, false),
        XAnchor = new(0, false),
        YAnchor = new(0, false),
    };
}

public static class Atl
{
    public static readonly HashSet<string> Properties = new()
    {
        "xpos","ypos","pos","xanchor","yanchor","anchor","xalign","yalign","align",
        "xcenter","ycenter","center","xoffset","yoffset","offset",
        "zoom","xzoom","yzoom","alpha","rotate","around",
        "xysize","xsize","ysize","crop","matrixcolor","blur",
        "additive","transform_anchor","subpixel","nearest","rotate_pad",
    };

    public static readonly HashSet<string> Warpers = new()
    {
        "linear","ease","easein","easeout","pause",
        "ease_quad","easein_quad","easeout_quad","ease_cubic","easein_cubic","easeout_cubic",
        "ease_quart","easein_quart","easeout_quart","ease_quint","easein_quint","easeout_quint",
        "ease_sine","easein_sine","easeout_sine","ease_expo","easein_expo","easeout_expo",
        "ease_circ","easein_circ","easeout_circ","ease_back","easein_back","easeout_back",
        "ease_elastic","easein_elastic","easeout_elastic","ease_bounce","easein_bounce","easeout_bounce",
    };

    public static double Warp(string warper, double t)
    {
        // Out-of-range progress is pinned, so t=1.5 behaves as t=1.
        t = Math.Clamp(t, 0, 1);
        if (warper == "linear") return t;
        // Holds at 0 for the whole duration and jumps to 1 only when t reaches 1.
        if (warper == "pause") return t < 1 ? 0 : 1;
        if (warper == "ease") return 0.5 - Math.Cos(Math.PI * t) / 2;
        if (warper == "easein") return Math.Sin(t * Math.PI / 2);
        if (warper == "easeout") return 1 - Math.Cos(t * Math.PI / 2);

        string[] parts = warper.Split('_');
        // Names with no underscore or with more than one, for example "bogus", fall back to
        // linear; Warp does not check the Warpers set.
        if (parts.Length != 2) return t;
        // easeout = f(t); easein = f mirrored; ease = f applied to the first half then mirrored.
        var f = parts[1] switch
        {
            "quad" => (Func<double, double>)(x => x * x),
            "cubic" => x => x * x * x,
            "quart" => x => x * x * x * x,
            "quint" => x => x * x * x * x * x,
            "sine" => x => 1 - Math.Cos(x * Math.PI / 2),
            "expo" => x => x == 0 ? 0 : Math.Pow(2, 10 * x - 10),
            "circ" => x => 1 - Math.Sqrt(1 - x * x),
            "back" => x => 2.70158 * x * x * x - 1.70158 * x * x,
            "elastic" => x => x == 0 || x == 1 ? x
                : -Math.Pow(2, 10 * x - 10) * Math.Sin((x * 10 - 10.75) * 2.0943951023931953),
            "bounce" => x => 1 - BounceOut(1 - x),
            _ => x => x,
        };
        // Any prefix other than easeout or easein takes the symmetric form: ease_quad at t=0.25
        // gives f(0.5)/2 = 0.125, and at t=0.75 it gives 1 - 0.125 = 0.875.
        return parts[0] switch
        {
            "easeout" => f(t),
            "easein" => 1 - f(1 - t),
            _ => t < 0.5 ? f(2 * t) / 2 : 1 - f(2 - 2 * t) / 2,
        };
    }

    /// <summary>
    /// Piecewise parabolas over four ranges of x; at x=0.2 the first branch gives 7.5625 * 0.04 =
    /// 0.3025, and at x=1 the last branch gives 1.
    /// </summary>
    private static double BounceOut(double x)
    {
        const double n = 7.5625, d = 2.75;
        if (x < 1 / d) return n * x * x;
        // The compound assignment runs before the second x is read, so the shifted x is the one
        // that gets squared.
        if (x < 2 / d) return n * (x -= 1.5 / d) * x + 0.75;
        if (x < 2.5 / d) return n * (x -= 2.25 / d) * x + 0.9375;
        return n * (x -= 2.625 / d) * x + 0.984375;
    }

    // Built-in ATL aliases (name -> props).
    public static readonly Dictionary<string, (string, double, bool)[]> Builtins = new()
    {
        ["default"] = new[] { ("xpos", 0.5, false), ("xanchor", 0.5, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["center"] = new[] { ("xpos", 0.5, false), ("xanchor", 0.5, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["left"] = new[] { ("xpos", 0.0, false), ("xanchor", 0.0, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["right"] = new[] { ("xpos", 1.0, false), ("xanchor", 1.0, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["truecenter"] = new[] { ("xpos", 0.5, false), ("xanchor", 0.5, false), ("ypos", 0.5, false), ("yanchor", 0.5, false) },
        ["topleft"] = new[] { ("xpos", 0.0, false), ("xanchor", 0.0, false), ("ypos", 0.0, false), ("yanchor", 0.0, false) },
        ["top"] = new[] { ("xpos", 0.5, false), ("xanchor", 0.5, false), ("ypos", 0.0, false), ("yanchor", 0.0, false) },
        ["topright"] = new[] { ("xpos", 1.0, false), ("xanchor", 1.0, false), ("ypos", 0.0, false), ("yanchor", 0.0, false) },
        ["offscreenleft"] = new[] { ("xpos", 0.0, false), ("xanchor", 1.0, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["offscreenright"] = new[] { ("xpos", 1.0, false), ("xanchor", 0.0, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["farleft"] = new[] { ("xpos", 0.0, false), ("xanchor", 0.0, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["farright"] = new[] { ("xpos", 1.0, false), ("xanchor", 1.0, false), ("ypos", 1.0, false), ("yanchor", 1.0, false) },
        ["reset"] = Array.Empty<(string, double, bool)>(),
    };
}
