namespace Trail.Print.Layout;

/// <summary>Millimetres turned into the points the layout measures in.</summary>
public static class PaperSizes
{
    /// <summary><paramref name="mm"/> millimetres, in points.</summary>
    public static float MmToPt(float mm) => mm * Units.Mm;
}
