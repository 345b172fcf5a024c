using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CVNEngine;

namespace CVNEngine.Runtime
{
    /// <summary>
    /// Image stored as a file on disk, referenced by path.
    /// </summary>
    public sealed record ImageFile(string Path) : ImageValue;

    /// <summary>
    /// Reference to a named image yet to be resolved.
    /// </summary>
    public sealed record ImageRef(string Name) : ImageValue;

    /// <summary>
    /// Solid-color image with an optional size.
    /// </summary>
    public sealed record ImageSolid(string Color, double? Width = null, double? Height = null) : ImageValue;

    /// <summary>
    /// Layered composition of image parts: (x, y, image).
    /// </summary>
    public sealed record ImageComposite(double Width, double Height, System.Collections.Generic.IReadOnlyList<(double X, double Y, ImageValue Image)> Parts) : ImageValue;

    /// <summary>
    /// Image combined with a transform.
    /// </summary>
    public sealed record ImageTransformed(ImageValue Child, TransformValue Transform) : ImageValue;

    /// <summary>
    /// Transform described by a set of named properties.
    /// </summary>
    public sealed record TransformValue(IReadOnlyDictionary<string, object?> Props) : ImageValue;

    /// <summary>
    /// Reference to a named ATL transform.
    /// </summary>
    public sealed record ImageAtl(string TransformName) : ImageValue;

    /// <summary>
    /// Text rendering image.
    /// </summary>
    public sealed record ImageText(string Text, double Size, string? Color, string? Font) : ImageValue;

    /// <summary>
    /// Empty image.
    /// </summary>
    public sealed record ImageNull(double Width = 0, double Height = 0) : ImageValue;
}
