namespace Trail.Print.Sheets;

/// <summary>The cost sheet's unit: the layout measures its gaps and widths in millimetres.</summary>
public static class Geometry
{
    /// <summary>One millimetre, in PDF points (as the booking and invoice sheets measure).</summary>
    public const float Mm = Trail.Print.Layout.Units.Mm;
}
