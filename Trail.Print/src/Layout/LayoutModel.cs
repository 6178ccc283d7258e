using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>Fixed page metrics in PDF points (72 per inch).</summary>
public sealed record PageSetup(
    float Width,
    float Height,
    float MarginX,
    float MarginY,
    float BodyTop
)
{
    /// <summary>
    /// Margins apply on both sides, so usable width is Width minus twice MarginX; e.g. a
    /// 595-point-wide page with 36-point margins leaves 523 points.
    /// </summary>
    public float ContentWidth => Width - 2f * MarginX;
}

/// <summary>Rounded rectangle border drawn around a (run of) span(s).</summary>
public sealed record Pill(
    SKColor Border,
    bool Dashed = true,
    float Radius = Mm,                  // 1 mm
    float PadX = 3.401575f,             // ≈ 1.2 mm
    float PadY = 0.56692916f            // ≈ 0.2 mm
);

/// <summary>A styled text run.</summary>
public sealed record Span(
    string Text,
    TextStyle Style,
    Pill? Pill = null,
    string? Link = null,
    // Atomic token: never split across lines/pages.
    bool NoWrap = false,
    // Set in the semibold face, whatever the style's weight.
    bool Bold = false
);
