/*
 * A chip that picks a chart period in days; choosing it asks the page to show that period, and
 * IsSelected is a notifying flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

public partial class HealthPeriodChip : ObservableObject
{
    private HealthViewModel _page;

    public HealthPeriodChip(int? days, HealthViewModel page)
    {
        _page = page;
        Days = days;
    }

    public int? Days { get; }

    /// <summary>
    /// Only 14, 90 and 365 have their own labels; null and any other count get the all-time label.
    /// </summary>
    public string Label => Days switch
    {
        14 => Loc.T("health.period.twoWeeks"),
        90 => Loc.T("health.period.threeMonths"),
        365 => Loc.T("health.period.year"),
        _ => Loc.T("health.period.all"),
    };

    [ObservableProperty] private bool isSelected;

    [RelayCommand] private void Choose() => _page.ShowPeriod(Days);
}
