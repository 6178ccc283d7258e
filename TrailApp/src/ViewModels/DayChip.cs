/*
 * Holds a day's fixed labels and today flag; only the selection state changes after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

/// <summary>One chip on the selector strip.</summary>
public partial class DayChip : ObservableObject
{
    public DayChip(string day, string weekday, string number, bool isToday)
    {
        Day = day; Weekday = weekday; Number = number; IsToday = isToday;
    }

    public string Day { get; }
    public string Weekday { get; }
    public string Number { get; }
    public bool IsToday { get; }

    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
