using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>
/// What a block's edge is drawn with - a width, an ink, and
/// whether the line is dashed.
/// </summary>
/// <param name="Width">The line's width.</param>
/// <param name="Ink">Its color.</param>
/// <param name="Dash">The dash lengths and gaps, or null for a
/// solid line.</param>
public sealed record Stroke(float Width, SKColor Ink, float[]? Dash = null)
{
    /// <summary>
    /// The dash a dashed line takes.
    /// </summary>
    public static readonly float[] Dashed = [2f, 1.5f];

    /// <summary>
    /// The shorter dash a dotted line takes.
    /// </summary>
    public static readonly float[] Dotted = [0.8f, 1.2f];
}
