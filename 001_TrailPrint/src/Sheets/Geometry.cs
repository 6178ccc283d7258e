namespace Trail.Print.Sheets;

/// <summary>The sheets' point: the unit the layout measures in.</summary>
public static class Geometry
{
    /// <summary>One PDF point, 1/72 inch.</summary>
    public const float Pt = 1f;
}
