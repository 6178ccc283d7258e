/*
 * Shows one scheduled dose, and its recorded outcome if there is one, for the daily list. Lateness
 * is judged against the page's clock. Every command goes through the page's tick method with a
 * state string and an optional time; undo passes an empty state.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using Trail.Engine.Health;

namespace TrailApp.ViewModels;

// One row of the daily list: a scheduled dose and what happened to it.
public partial class HealthDoseRow : ObservableObject
{
    private HealthViewModel _page;

    public HealthDoseRow(DueDose due, Dose dose, HealthViewModel page)
    {
        _page = page;
        Due = due;
        Dose = dose;
    }

    public DueDose Due { get; }
    public Dose? Dose { get; }

    public string Time => Due.Time;
    public string Name => Due.Medication.Name;
    public string What => HealthViewModel.WhatText(Due.Medication);

    public string State => Dose switch
    {
        null => "",
        { IsTaken: true } d => Loc.T("health.dose.takenAt", d.At.Length >= 16 ? d.At.Substring(11, 5) : d.At),
        { IsSkipped: true } => Loc.T("health.dose.skipped"),
        _ => "",
    };

    public bool IsOpen => Dose == null;
    public bool IsTicked => Dose != null;

    private DateTimeOffset DueMoment
    {
        get
        {
            var now = _page.Now();
            // The due string carries no offset, so it is read as wall time in the current offset
            // of the page's clock.
            return new DateTimeOffset(
                DateTime.ParseExact(Due.Due, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture),
                now.Offset);
        }
    }

    public bool IsLate
        => IsOpen && _page.Now() > DueMoment.AddMinutes(30);

    public string TakeAtDueText => Loc.T("health.dose.takeAtDue", Time);

    [RelayCommand]
    private Task Take() => _page.TickAsync(Due, "taken", null);
    [RelayCommand]
    private Task TakeAtDue() => _page.TickAsync(Due, "taken", DueMoment);
    [RelayCommand]
    private Task Skip() => _page.TickAsync(Due, "skipped", null);
    [RelayCommand]
    private Task Undo() => _page.TickAsync(Due, "", null);
}
