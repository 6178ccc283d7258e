/*
 * Two bindable row models, where each [ObservableProperty] field gets a generated property that
 * raises change notifications. VariantRow pairs a fixed list of travel choices with text fields, a
 * selected unit and a chosen flag; SegmentRow holds route and timing fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

public partial class VariantRow : ObservableObject
{
    /// <summary>
    /// The string fields start empty rather than null; unit is not set here.
    /// </summary>
    public VariantRow(IReadOnlyList<TravelChoice> units)
    {
        Units = units;
        name = "";
        description = "";
        costText = "";
        currency = "";
    }

    public IReadOnlyList<TravelChoice> Units { get; }

    [ObservableProperty]
    string name;

    [ObservableProperty]
    string description;

    [ObservableProperty]
    string costText;

    [ObservableProperty]
    string currency;

    [ObservableProperty]
    TravelChoice unit;

    [ObservableProperty]
    bool chosen;
}

public partial class SegmentRow : ObservableObject
{
    [ObservableProperty]
    string carrier = "";

    [ObservableProperty]
    string number = "";

    [ObservableProperty]
    string origin = "";

    [ObservableProperty]
    string destination = "";

    [ObservableProperty]
    string dayText = "";

    [ObservableProperty]
    string toDayText = "";

    /// <summary>
    /// Nullable, so a segment can have no date picked yet.
    /// </summary>
    [ObservableProperty]
    DateTime? fromDay;

    [ObservableProperty]
    string fromTime = "";

    [ObservableProperty]
    DateTime? toDay;

    [ObservableProperty]
    string toTime = "";

    [ObservableProperty]
    bool usesDays;
}
