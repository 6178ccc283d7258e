/*
 * Turns the result of Licences.Evaluate into observable text, flags and row collections for a
 * licence view, and adds new licences from pasted text or a picked file. Load fills Verdict, which
 * the notice preview needs, so SaveNotice refreshes the preview only after Load has run. Both add
 * commands go through Add, which reports every outcome in Message and runs Added on success.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Licensing;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>What is licensed, what is on trial, and the licences you can add - a paste box and a file.</summary>
public sealed partial class LicenceViewModel : ViewModelBase
{
    [ObservableProperty] private string _pasted = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _trialText = "";
    /// <summary>
    /// Changing HasLicence also raises a change for HasNone, which is derived from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNone))] private bool _hasLicence;
    [ObservableProperty] private bool _needsLicence = true;
    [ObservableProperty] private bool _mayWordNotice;
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _noticePreview = "";

    public bool HasNone => !HasLicence;

    public ObservableCollection<LicenceRow> Held { get; } = [];
    public ObservableCollection<LicenceModuleRow> ModuleRows { get; } = [];

    /// <summary>Run after a licence has been added. Null when nothing needs doing.</summary>
    public Action? Added { get; set; }

    public Entitlements? Verdict { get; private set; }

    public void Load(bool notfallOnly)
    {
        NeedsLicence = !notfallOnly;
        Verdict = Licences.Evaluate();
        Held.Clear();
        foreach (var licence in Verdict.InForce)
            Held.Add(new LicenceRow(licence));
        HasLicence = Held.Count > 0;

        ModuleRows.Clear();
        foreach (var verdict in Verdict.Verdicts.Values)
        {
            // The tickets row is left out unless Platform.Support is set.
            if (verdict.Feature == "tickets" && !Platform.Support) continue;
            // A verdict whose Reason is None shows its State; any other reason shows that reason's
            // text instead.
            ModuleRows.Add(new LicenceModuleRow(
                Label(verdict.Feature),
                verdict.Reason == ReadOnlyReason.None ? Loc.T($"licence.state.{verdict.State}") : Loc.T($"licence.reason.{verdict.Reason}"),
                verdict.MayWrite));
        }

        // Notice wording can be edited only when SheetFrames.Bought finds something in the
        // verdict.
        MayWordNotice = SheetFrames.Bought(Verdict) is not null;
        Notice = AppSettings.Load().SheetNotice;
        NoticePreview = Loc.T("licence.notice.preview",
            SheetFrames.Notice(Verdict, Notice, DateTime.Now.Year));
        // The end date is first written as invariant yyyy-MM-dd, so the text handed to
        // Formats.Date does not depend on the current culture. With no trial end, the text stays
        // empty.
        TrialText = Verdict.TrialEnds is { } ends
            ? Loc.T("licence.trialUntil", Formats.Date(ends.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
            : "";
    }

    /// <summary>The licence key's feature name as the app's own vocabulary calls it.</summary>
    public static string Label(string feature) => feature switch
    {
        "plan" => Loc.T("nav.Plan"),
        "para" => Loc.T("nav.Para"),
        "finance" => Loc.T("nav.Finance"),
        "food" => Loc.T("nav.Food"),
        "trips" => Loc.T("nav.Trips"),
        "tickets" => Loc.T("nav.Tickets"),
        "notfall" => Loc.T("nav.Notfall"),
        "processes" => Loc.T("nav.Processes"),
        _ => feature,
    };

    [RelayCommand]
    private void SaveNotice()
    {
        // The trimmed wording is saved and written back, so the box shows exactly what was stored.
        var wording = Notice.Trim();
        AppSettings.Update(settings => settings.SheetNotice = wording);
        Notice = wording;
        if (Verdict is not null)
            NoticePreview = Loc.T("licence.notice.preview", SheetFrames.Notice(Verdict, wording, DateTime.Now.Year));
    }

    [RelayCommand]
    private void AddPasted()
    {
        if (Pasted.Trim().Length == 0) return;
        // The box is cleared only when the licence was added, so failed text stays for correction.
        if (Add(Pasted)) Pasted = "";
    }

    [RelayCommand]
    private async Task AddFileAsync()
    {
        var picker = AppServices.Picker;
        // Without a picker the command ends silently and sets no message.
        if (picker is null) return;
        var path = await picker.PickFileAsync(Loc.T("licence.pick"), "*");
        if (path is null) return;
        try
        {
            // Read errors that are IOException or UnauthorizedAccessException appear in Message;
            // the result of Add is not needed here.
            Add(await File.ReadAllTextAsync(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = Loc.T("licence.unreadable", ex.Message);
        }
    }

    private bool Add(string text)
    {
        try
        {
            var outcome = Licences.Add(text);
            if (outcome.License is not { } licence)
            {
                // A failed outcome's Problem picks the message key.
                Message = Loc.T($"licence.problem.{outcome.Problem}");
                return false;
            }
            Added?.Invoke();
            Message = Loc.T("licence.added", licence.Licensee.Display);
            return true;
        }
        catch (IOException ex)
        {
            // IO failures while adding are logged as well as shown.
            Problems.Log(ex);
            Message = Loc.T("licence.unreadable", ex.Message);
            return false;
        }
    }
}
