using Avalonia.Media;

namespace TrailApp.Localization;

/// <summary>The small drawings pages show beside their words, on a 24 by 24 grid.</summary>
public static class Icons
{
    /// <summary>A folder with its tab.</summary>
    public static Geometry Folder { get; } =
        Geometry.Parse("M2,6 C2,4.9 2.9,4 4,4 L9,4 L11,6 L20,6 C21.1,6 22,6.9 22,8 L22,18 C22,19.1 21.1,20 20,20 L4,20 C2.9,20 2,19.1 2,18 Z");

    /// <summary>A page with its corner folded.</summary>
    public static Geometry Document { get; } =
        Geometry.Parse("M6,2 L14,2 L20,8 L20,20 C20,21.1 19.1,22 18,22 L6,22 C4.9,22 4,21.1 4,20 L4,4 C4,2.9 4.9,2 6,2 Z M13,3.5 L13,9 L18.5,9 Z");
}
