/*
 * Edits one surveyed person through plain text fields. Open fills them from a given person, or
 * from a new one with target 135 over 85. SaveAsync checks the name, height, birth year and
 * targets in that order and stops at the first problem, showing a localized message. Only when all
 * checks pass does it hand a new HealthPerson with the kept id to the page, then closes on success
 * or shows the returned failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Health;
using TrailApp.Localization;
namespace TrailApp.ViewModels;
/// <summary> A choice of a list — its stored value and its shown text. </summary>
public sealed record HealthChoice(string Key, string Label)
{
    public override string ToString() => Label;
}
/// <summary> The sheet with which the fields of a surveyed person are edited, a new one included. </summary>
public partial class HealthPersonEditor : EditSheet
{
    private readonly HealthViewModel _page;
    /// <summary>
    /// Set by Open and reused by SaveAsync, so the saved record carries the id of the person that
    /// was opened.
    /// </summary>
    private Guid _id;
    [ObservableProperty]
    private string name;
    [ObservableProperty]
    private string height;
    [ObservableProperty]
    private string born;
    [ObservableProperty]
    private string targetSystolic;
    [ObservableProperty]
    private string targetDiastolic;
    [ObservableProperty]
    [property: NotAnEdit]
    private string message;
    public HealthPersonEditor(HealthViewModel page)
    {
        _page = page;
        // Starting with empty strings keeps the Trim calls in SaveAsync from meeting null before
        // Open runs.
        Name = Height = Born = TargetSystolic = TargetDiastolic = Message = "";
    }
    /// <summary> Opens the dialog and gives its fields the values of the person concerned; a new one, unless given. </summary>
    public void Open(HealthPerson? person)
    {
        HealthPerson shown = person ?? new HealthPerson(HealthStore.FirstPerson, "", null, null, 135, 85);
        _id = shown.Id;
        Name = shown.Name;
        // Height is shown with at most one decimal in the user's culture, while the year and
        // targets use invariant text.
        Height = shown.Height?.ToString("0.#", Loc.Culture) ?? "";
        Born = shown.Born?.ToString(Readings.Invariant) ?? "";
        TargetSystolic = shown.TargetSystolic.ToString(Readings.Invariant);
        TargetDiastolic = shown.TargetDiastolic.ToString(Readings.Invariant);
        Message = "";
        IsOpen = true;
    }
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Name.Trim().Length == 0)
        {
            Message = Loc.T("health.person.nameNeeded");
            return;
        }
        decimal? height = Readings.Typed(Height, out bool apt);
        // An unreadable entry fails, but a null height with apt true passes without a plausibility
        // check.
        if (!apt || height is not null && !Readings.IsPlausible(HealthValue.Height, height.GetValueOrDefault()))
        {
            Message = Loc.T("health.problem", Loc.T("health.value.height"));
            return;
        }
        int? born = default;
        if (Born.Trim().Length > 0)
        {
            // An empty field leaves born null; otherwise the year must lie from 1900 to 2100
            // inclusive.
            if (!int.TryParse(Born.Trim(), out int b) || b is < 1900 or > 2100)
            {
                Message = Loc.T("health.person.bornUnreadable");
                return;
            }
            born = b;
        }
        // Systolic must exceed diastolic, so 120 over 130 and 120 over 120 are both rejected.
        if (!int.TryParse(TargetSystolic.Trim(), out int systolic)
            || !int.TryParse(TargetDiastolic.Trim(), out int diastolic)
            || !Readings.IsPlausible(HealthValue.Systolic, systolic)
            || !Readings.IsPlausible(HealthValue.Diastolic, diastolic)
            || systolic <= diastolic)
        {
            Message = Loc.T("health.person.targetUnreadable");
            return;
        }
        // The page returns null on success, or else the text to show.
        string? failure = await _page.SavePersonAsync(new HealthPerson(_id, Name.Trim(), height, born, systolic, diastolic));
        if (failure is not null)
        {
            Message = failure;
            return;
        }
        IsOpen = false;
    }
    [RelayCommand]
    private void Cancel() => Unsaved.Leave();
}
