using System.Text.RegularExpressions;

namespace TrailApp.Converters;

/// <summary>The palette's fallback colours, as hex, for brushes the application resources do not hold.</summary>
public static partial class TrailColors
{
    /// <summary>Gold, for the largest counts.</summary>
    public const string FruitSquirrel = "#b08a4a";
    /// <summary>Magenta.</summary>
    public const string FruitFox = "#b0407a";
    /// <summary>Sky blue.</summary>
    public const string FruitForgetmenot = "#5b8fc7";
    /// <summary>Leaf green.</summary>
    public const string FruitLeafgreen = "#6a9a4a";
    /// <summary>Tulip pink.</summary>
    public const string FruitTulip = "#d9738f";

    /// <summary>Whether the text is a colour Avalonia parses as hex: "#" and six or eight hex digits.</summary>
    public static bool IsHex(string? hex) => hex is not null && Hex().IsMatch(hex);

    [GeneratedRegex("^#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")]
    private static partial Regex Hex();
}

public sealed partial class BoolToDotColor
{
    private static bool IsHexBrush(string? hex) => TrailColors.IsHex(hex);
}

public sealed partial class BoolToSyncColor
{
    private static bool IsHexBrush(string? hex) => TrailColors.IsHex(hex);
}
