namespace Trail.Print.Layout;

/// <summary>The millimetre and the A4 sheet, in points.</summary>
public static class Units
{
    /// <summary>One millimetre, in points.</summary>
    public const float Mm = 2.8346457f;

    /// <summary>The A4 sheet, in points.</summary>
    public const float PageWidth = 210f * Mm;

    /// <summary>
    /// 297 mm times 2.8346457 gives about 841.89 points, and 210 mm gives about 595.28.
    /// </summary>
    public const float PageHeight = 297f * Mm;
}

/// <summary>A type weight.</summary>
public enum Weight
{
    Regular,
    Medium,
    SemiBold,
}

/// <summary>Horizontal alignment within a box.</summary>
public enum Align
{
    Left,
    Right,
    Center,
}
