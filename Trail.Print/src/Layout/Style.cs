using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>The nine inks, the only colours the printed PDF ever uses.</summary>
public static class Inks
{
    /// <summary>
    /// Colours are fixed sRGB hex values; adding one here widens the set every page may use.
    /// </summary>
    public static readonly SKColor Text = SKColor.Parse("#14161a");
    public static readonly SKColor Body = SKColor.Parse("#2a2f37");
    public static readonly SKColor Soft = SKColor.Parse("#565c66");
    public static readonly SKColor Quiet = SKColor.Parse("#6b7079");
    public static readonly SKColor Faint = SKColor.Parse("#adb2ba");
    public static readonly SKColor Rule = SKColor.Parse("#c9ccd2");
    public static readonly SKColor Hairline = SKColor.Parse("#e2e4e8");
    public static readonly SKColor Gold = SKColor.Parse("#a8801f");
    public static readonly SKColor Open = SKColor.Parse("#8a4b00");
}

/// <summary>A run of text: the canonical point size, the weight, the colour.</summary>
/// <param name="Size">The point size; eleven by default.</param>
/// <param name="Weight">Regular, Medium or SemiBold.</param>
/// <param name="Italic">The oblique, drawn as a skew of the upright face.</param>
/// <param name="Ink">The colour; null takes the text ink.</param>
/// <param name="Tracking">The per-em letter-spacing of the small capitals.</param>
/// <param name="Upper">Small capitals, uppercased where they are drawn.</param>
/// <param name="LineHeight">The line height, as a multiple of the point size.</param>
public sealed record TextStyle(float Size = 11f, Weight Weight = Weight.Regular, bool Italic = false, SKColor? Ink = null,
    float Tracking = 0f, bool Upper = false, float LineHeight = 1.45f)
{
    /// <summary>The colour, the text ink where no ink is set.</summary>
    public SKColor Color => Ink ?? Inks.Text;

    /// <summary>This style, a copy with what is named overriding it.</summary>
    public TextStyle With(float? size = null, Weight? weight = null, bool? italic = null, SKColor? ink = null) =>
        this with
        {
            Size = size ?? Size,
            Weight = weight ?? Weight,
            Italic = italic ?? Italic,
            Ink = ink ?? Ink,
        };
}
