/*
 * Wraps one as-needed medication for display. The detail joins the page's description of the
 * medication with a count of doses taken today. Taking a dose hands the medication back to the
 * owning page view model.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

// One as-needed medication.
public partial class HealthAsNeededRow : ObservableObject
{
    private int _takenToday;
    private HealthViewModel _page;

    public HealthAsNeededRow(Trail.Engine.Health.Medication medication, int today, HealthViewModel page)
    {
        _takenToday = today;
        _page = page;
        Medication = medication;
    }

    public Trail.Engine.Health.Medication Medication { get; }

    public string Name => Medication.Name;

    /// <summary>
    /// Empty parts are dropped before joining, so with a zero count the detail is just the
    /// description, with no trailing separator.
    /// </summary>
    public string Detail => string.Join(" · ", new[]
    {
        HealthViewModel.WhatText(Medication),
        _takenToday > 0 ? Loc.T("health.asNeeded.today", _takenToday) : "",
    }.Where(t => t.Length > 0));

    [RelayCommand] private Task Take() => _page.TakeAsNeededAsync(Medication);
}
