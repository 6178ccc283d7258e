/*
 * Turns an integer amount into a badge brush for bindings. A null, a non-int or an amount under 10
 * yields no brush. Otherwise the amount picks a tier, which is looked up first as an application
 * brush resource and, failing that, built from a palette hex colour.
 */
using Avalonia.Media;
using System;
using System.Globalization;

namespace TrailApp.Converters;

/// <summary>Returns the QuestBadge brush family for an amount of 10 or more.</summary>
public sealed class IntToBadgeColor : global::Avalonia.Data.Converters.IValueConverter
{
    public object? Convert(object? value, Type type, object? parameter, CultureInfo culture)
    {
        if (value is null || value is not int amount || amount < 10)
            return null;

        var resources = Avalonia.Application.Current?.Resources;
        // Arms are checked top-down, so 75 fails >= 100 and stops at >= 50, giving QuestRareBrush;
        // the guard above keeps the null arm from being reached.
        var key = amount switch
        {
            >=1000 => "QuestLegendaryBrush",
            >= 100 => "QuestEpicBrush",
            >=  50 => "QuestRareBrush",
            >=  20 => "QuestUncommonBrush",
            >=  10 => "QuestCommonBrush",
            _      => null,
                    };
        // Gold for ≥1000, magenta for ≥100, sky-blue for ≥50, leaf-green for
        // ≥20, tulip pink for ≥10.
        var fallbackHex = amount switch
        {
            >= 1000 => TrailColors.FruitSquirrel,
            >=  100 => TrailColors.FruitFox,
            >=   50 => TrailColors.FruitForgetmenot,
            >=   20 => TrailColors.FruitLeafgreen,
            >=   10 => TrailColors.FruitTulip,   // tulip - pink
            _       => null,
                };

        // A resource found under the key that is not a brush gives null rather than the fallback
        // colour.
        if (resources is not null && key is not null && resources.TryGetResource(key, null, out var resource))
            return resource as IBrush;

        return fallbackHex is null ? null : new SolidColorBrush(Color.Parse(fallbackHex));
    }

    public object? ConvertBack(object? value, Type type, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
