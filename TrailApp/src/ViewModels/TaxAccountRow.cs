/*
 * Two view models for the tax year's checklist. TaxAccountRow shows one account's line and lets
 * the user mark its statement as not needed, or take that mark back. TaxPartList keeps the
 * documents for one of the file's own parts of the year and lets the user add and remove them.
 * Each save opens a fresh database, gets a writer for it and edits one record, keyed by a uid
 * built from the year (and the account). It then awaits the changed callback so the owner can
 * rebuild.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// One account of the tax year, with the papers of its
/// statement. An account that is not yet there can be marked as left
/// out, and taken back again; the mark is saved through the statement's
/// record.
public partial class TaxAccountRow(
    TaxLine line,
    int year,
    string? coverLabel,
    IReadOnlyList<string> paths,
    bool canEdit,
    Func<Task> changed,
    Action<int> open) : ObservableObject
{
    public int Number => line.Account.Number;

    /// <summary>
    /// Worked out once, at construction: the number formatted with Loc.Culture, a space, then the
    /// account's title.
    /// </summary>
    public string Label { get; } = line.Account.Number.ToString(Loc.Culture) + " " + Titles.Of(line.Account);

    /// The paper, by what the year is waiting for on the account.
    public string Kind { get; } = line.Certificate ? Loc.T("taxes.certificate") : Loc.T("taxes.statement");

    /// The statement's papers.
    public IReadOnlyList<DocumentItem> Documents { get; } = [.. paths.Select(DocumentItem.Of)];

    public bool IsMissing => line.Missing;

    public bool IsLeftOut => line.NotNeeded;

    public bool IsThere => line.IsThere;

    /// → the account that does carry the papers, when this one's does not.
    public string Note { get; } = line.CoveredBy is null ? ""
        : Loc.T("statements.coveredBy", coverLabel ?? "");

    public bool HasNote => Note.Length > 0;

    public bool CanEdit { get; } = canEdit;

    /// <summary>
    /// Only offered while editing is allowed, the account is not already left out and its statement
    /// is not there yet.
    /// </summary>
    public bool CanLeaveOut => CanEdit && !IsLeftOut && !IsThere;

    public bool CanTakeBack => CanEdit && IsLeftOut;

    [RelayCommand]
    private Task LeaveOutAsync() => SetAsync(true);

    [RelayCommand]
    private Task TakeBackAsync() => SetAsync(false);

    [RelayCommand]
    private void OpenAccount() => open(Number);

    [RelayCommand]
    private Task OpenDocumentAsync(DocumentItem item) => DocumentItem.OpenAsync(item);

    /// <summary>
    /// The commands have no can-execute check, so the CanEdit guard below is what keeps a row that
    /// cannot be edited from writing.
    /// </summary>
    private async Task SetAsync(bool notNeeded)
    {
        if (!CanEdit)
        {
            return;
        }
        // The same about key names the record through AccountStatementsUid and is written into its
        // about field, tying the record to this account and year.
        string about = AccountStatements.About(Number, year);
        await using TrailDb db = AppServices.OpenDb();
        // Without a writer nothing is saved and changed is not called.
        if (AppServices.WriterFor(db) is not { } writer)
        {
            return;
        }
        await writer.EditAsync("accountStatements", Mapping.AccountStatementsUid(about),
            new Dictionary<string, JsonElement>
            {
                ["about"] = JsonSerializer.SerializeToElement(about),
                ["notNeeded"] = JsonSerializer.SerializeToElement(notNeeded),
            });
        // The row's flags read the TaxLine it was built from and do not change here, so the new
        // mark shows only once the owner rebuilds the rows.
        await changed();
    }
}

/// One of the file's own papers for the tax year: the
/// documents kept for it, added and removed here and saved through the
/// year's record.
public partial class TaxPartList : ObservableObject, IDocumentHolder
{
    private readonly int year;
    private readonly Func<Task> changed;
    /// <summary>
    /// Receives a ready-to-show message when adding a file fails.
    /// </summary>
    private readonly Action<string> failed;

    public TaxPartList(int year, TaxPart part, IReadOnlyList<string> paths, bool canEdit,
        Func<Task> changed, Action<string> failed)
    {
        this.year = year;
        this.changed = changed;
        this.failed = failed;
        Part = part;
        // Any part other than the three named ones gets the evidence heading; Explain below
        // follows the same rule.
        Heading = part switch
        {
            TaxPart.Return => Loc.T("taxes.part.return"),
            TaxPart.Assessment => Loc.T("taxes.part.assessment"),
            TaxPart.Payment => Loc.T("taxes.part.payment"),
            _ => Loc.T("taxes.part.evidence"),
        };
        Explain = part switch
        {
            TaxPart.Return => Loc.T("taxes.part.returnExplain"),
            TaxPart.Assessment => Loc.T("taxes.part.assessmentExplain"),
            TaxPart.Payment => Loc.T("taxes.part.paymentExplain"),
            _ => Loc.T("taxes.part.evidenceExplain"),
        };
        CanEdit = canEdit;
        Documents = [.. paths.Select(DocumentItem.Of)];
    }

    public TaxPart Part { get; }

    public string Heading { get; }

    public string Explain { get; }

    public bool CanEdit { get; }

    /// The papers, in the order they were added.
    public System.Collections.ObjectModel.ObservableCollection<DocumentItem> Documents { get; }

    [RelayCommand]
    private async Task AddDocumentAsync()
    {
        // With no file picker available the command does nothing.
        if (!CanEdit || AppServices.Picker is not { } picker)
        {
            return;
        }
        IReadOnlyList<string> paths = await picker.PickFilesAsync(Loc.T("taxes.pick"), "*");
        if (paths.Count == 0)
        {
            return;
        }
        // If copying fails partway, the files already added stay in Documents, and SaveAsync still
        // runs after the catch, so they are saved.
        try
        {
            foreach (string path in paths)
            {
                // Under the year's own folder for this paper.
                Documents.Add(DocumentItem.Of(AppServices.AddAttachment(path, TaxYears.Folder(year, Part))));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failed(Loc.T("documents.addFailed", ex.Message));
        }
        await SaveAsync();
    }

    [RelayCommand]
    private async Task RemoveDocumentAsync(DocumentItem? item)
    {
        // Remove returns false for an item not in the list, and then nothing is saved.
        if (!CanEdit || item is null || !Documents.Remove(item))
        {
            return;
        }
        await SaveAsync();
    }

    /// <summary>
    /// Hands the generated command to the IDocumentHolder interface.
    /// </summary>
    IRelayCommand<DocumentItem> IDocumentHolder.RemoveDocumentCommand => RemoveDocumentCommand;

    [RelayCommand]
    private Task OpenDocumentAsync(DocumentItem? item) => DocumentItem.OpenAsync(item);

    private async Task SaveAsync()
    {
        await using TrailDb db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is not { } writer)
        {
            return;
        }
        // The full current list of paths, in order, goes under this part's own field, along with
        // the year's about value.
        await writer.EditAsync("taxYear", Mapping.TaxYearUid(year),
            new Dictionary<string, JsonElement>
            {
                ["about"] = JsonSerializer.SerializeToElement(TaxYears.About(year)),
                [TaxYears.Field(Part)] = JsonSerializer.SerializeToElement(Documents.Select(d => d.Path)),
            });
        // Awaited after the write so the owner reloads from what was saved.
        await changed();
    }
}
