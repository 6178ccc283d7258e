/*
 * Shows one health reading in the timeline, shaped by the page's current tab. The title uses the
 * body, glucose or pressure formatter. The detail joins the time with flags, note and source.
 * Pressure readings are marked warm when over the person's target or flagged.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Health;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

// One row of the timeline.
public partial class HealthReadingRow : ObservableObject
{
    private HealthViewModel _page;

    public HealthReadingRow(Trail.Engine.Health.Reading reading, HealthViewModel page)
    {
        _page = page;
        Reading = reading;
    }

    public Trail.Engine.Health.Reading Reading { get; }

    /// <summary>
    /// Any tab other than body and glucose falls back to the pressure text.
    /// </summary>
    public string Title => _page.Tab switch
    {
        HealthTab.Body => HealthViewModel.BodyText(Reading, _page.Person),
        HealthTab.Glucose => HealthViewModel.GlucoseText(Reading),
        _ => HealthViewModel.PressureText(Reading),
    };

    public string Detail
    {
        get
        {
            var parts = new List<string> { HealthViewModel.When(Reading) };
            // The afib and irregular flags are listed only on the pressure tab.
            if (_page.Tab == HealthTab.Pressure)
            {
                if (Reading.Afib) parts.Add(Loc.T("health.flag.afib"));
                if (Reading.Irregular) parts.Add(Loc.T("health.flag.irregular"));
            }
            // An empty note or source is left out, so no doubled separators appear.
            if (Reading.Note.Length > 0) parts.Add(Reading.Note);
            if (Reading.SourceName.Length > 0) parts.Add(Reading.SourceName);
            return string.Join(" · ", parts);
        }
    }

    public bool IsWarm
        => _page.Tab == HealthTab.Pressure
            && (Readings.OverTarget(Reading, _page.Person) || Reading.Afib || Reading.Irregular);

    [RelayCommand] private void Open() => _page.Open(this);
}
