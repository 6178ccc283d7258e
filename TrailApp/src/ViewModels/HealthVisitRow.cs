/*
 * Shows one doctor visit: its date, with the doctor when one is named, and the first question as
 * detail. Open and report go to the page.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

public partial class HealthVisitRow : ObservableObject
{
    private HealthViewModel _page;

    public HealthVisitRow(Trail.Engine.Health.Visit visit, HealthViewModel page)
    {
        _page = page;
        Visit = visit;
    }

    public Trail.Engine.Health.Visit Visit { get; }

    public string Title => Visit.Doctor.Length > 0
        ? Formats.Date(Visit.Day) + " · " + Visit.Doctor
        : Formats.Date(Visit.Day);

    public string Detail
        => Visit.Questions.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).FirstOrDefault()
            ?? "";

    [RelayCommand] private void Open() => _page.OpenVisit(Visit);

    [RelayCommand]
    private Task Report() => _page.MakeReportAsync(Visit);
}
