/*
 * Reads a chart of accounts from a file or from the built-in template and reviews it against the
 * ledger's accounts. After the household confirms, it writes each difference as an account record.
 * Open or Update sets `_ledger`, and Show plans `_changes` against it. Show also fills Rows and
 * Problems for the view, and ImportAsync later writes exactly that `_changes` plan through
 * WriteAsync. Each ChartImportRow wraps one planned change for display. ImportConflictView wraps
 * one contact import conflict, with its labels and a TakeTheirs choice.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.People;
using Trail.Sync;
using TrailApp.Localization;
using Trail.Licensing;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// One reviewed change, as a row. The view never re-derives any of this: the Kind it
/// shows is the Kind that <see cref="ChartImportViewModel.WriteAsync"/> will write.
public sealed class ChartImportRow
{
    /// <summary>
    /// The row keeps only the change; every display property below is computed from it on each
    /// read, so nothing goes stale.
    /// </summary>
    public ChartImportRow(ChartChange change) => Change = change;

    public ChartChange Change { get; }

    public string Number => Change.Line.Number.ToString(Loc.Culture);

    public string Name => Change.Line.Name;

    /// <summary>
    /// The kind label uses the existing account's kind before the file's, and the group uses the
    /// file's before the existing one. Empty parts are dropped so no separator dangles; with no
    /// group at all, only the kind label shows.
    /// </summary>
    public string Detail => string.Join(" · ", new[]
    {
        KindLabel(Change.Existing?.Kind ?? Change.Line.Kind),
        Change.Line.Group ?? Change.Existing?.Group ?? "",
    }.Where(s => s.Length > 0));

    /// <summary>
    /// For Changed, "openingDate" is skipped when "opening" is also present, because both map to
    /// the same label. Keys title, opening and openingDate give two labels, not three. KindConflict
    /// relies on Existing being set.
    /// </summary>
    public string Status => Change.Kind switch
    {
        ChartChangeKind.New => Loc.T("chartImport.status.new"),
        ChartChangeKind.Changed => Loc.T(
            "chartImport.status.changed",
            string.Join(", ", Change.Fields.Keys.Where(k => k is not "openingDate" || !Change.Fields.ContainsKey("opening")).Select(FieldLabel))),
        ChartChangeKind.KindConflict => Loc.T("chartImport.status.kindDiffers", KindLabel(Change.Existing!.Kind)),
        _ => Loc.T("chartImport.status.same"),
    };

    /// <summary>
    /// Only the "openingIgnored" note is shown; any other note yields an empty string, so HasNote
    /// is false.
    /// </summary>
    public string Note => Change.Note == "openingIgnored"
        ? Loc.T("chartImport.openingIgnored") : "";

    public bool HasNote => Note.Length > 0;

    /// <summary>
    /// Mirrors WriteAsync: only New and Changed rows produce records.
    /// </summary>
    public bool Writes => Change.Kind is ChartChangeKind.New or ChartChangeKind.Changed;

    public static string KindLabel(AccountKind kind) => Loc.T($"kind.{kind}");

    /// <summary>
    /// "iban" and "bankAccount" share one label, and any key not listed falls to the closed label.
    /// </summary>
    private static string FieldLabel(string field) => field switch
    {
        "title" => Loc.T("chartImport.field.title"),
        "group" => Loc.T("chartImport.field.group"),
        "currency" => Loc.T("chartImport.field.currency"),
        "iban" or "bankAccount" => Loc.T("chartImport.field.bank"),
        "openingDate" or "opening" => Loc.T("chartImport.field.opening"),
        _ => Loc.T("chartImport.field.closed"),
    };
}

/// Imports a chart of accounts from a file or from the built-in template. Reviews, then
/// writes each difference as one sync record. Nothing is written until the household
/// confirms, and it refuses without the licence.
public partial class ChartImportViewModel : ViewModelBase
{
    /// <summary>
    /// Awaited after a successful write so the caller can reload.
    /// </summary>
    private Func<Task> _imported;
    /// <summary>
    /// Starts as an empty ledger so HasAccounts and planning work before Open is called.
    /// </summary>
    private LedgerData _ledger = new(Array.Empty<Account>(), Array.Empty<Journal>());
    /// <summary>
    /// ImportAsync writes exactly this list, so Show and Clear keep it in step with Rows.
    /// </summary>
    private IReadOnlyList<ChartChange> _changes = Array.Empty<ChartChange>();

    public ChartImportViewModel(Func<Task> imported)
    {
        _imported = imported;
    }
    private IFolderPicker? _picker;
    /// <summary>
    /// Falls back to the shared picker until one is set; setting null restores the fallback.
    /// </summary>
    public IFolderPicker Picker { get => _picker ?? AppServices.Picker; set => _picker = value; }

    [ObservableProperty] public partial bool IsOpen { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string Source { get; set; } = "";
    [ObservableProperty] public partial string Counts { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    /// <summary>
    /// Raising this property also re-queries ImportCommand, so the button enables only when Show
    /// found something to write.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    public partial bool CanImport { get; set; }

    public ObservableCollection<ChartImportRow> Rows { get; } = new();
    public ObservableCollection<string> Problems { get; } = new();
    [ObservableProperty] public partial bool HasProblems { get; set; }
    [ObservableProperty] public partial bool HasRows { get; set; }
    public bool HasAccounts => _ledger.Accounts.Count > 0;

    /// The language of the household's own file, which decides which chart format it is.
    public static ChartLanguage Language =>
        Loc.Culture.TwoLetterISOLanguageName == "de" ? ChartLanguage.De : ChartLanguage.En;

    /// <summary>
    /// HasAccounts is computed, so it is raised by hand. The previous review is cleared before the
    /// dialog shows, and withTemplate reviews the template at once.
    /// </summary>
    public void Open(LedgerData ledger, bool withTemplate = false)
    {
        _ledger = ledger;
        OnPropertyChanged(nameof(HasAccounts));
        Clear();
        Message = "";
        IsOpen = true;
        if (withTemplate) UseTemplate();
    }

    /// <summary>
    /// Only the ledger is replaced; a review already shown stays planned against the old accounts
    /// until the next Show.
    /// </summary>
    public void Update(LedgerData ledger)
    {
        _ledger = ledger;
        OnPropertyChanged(nameof(HasAccounts));
    }

    [RelayCommand] private void Close() => IsOpen = false;

    [RelayCommand]
    private void UseTemplate()
    {
        Message = "";
        Show(Loc.T("chartImport.template"), ChartFile.Read(ChartTemplates.Household(Language)));
    }

    [RelayCommand]
    private async Task ChooseAsync()
    {
        // The getter falls back to the shared picker, so this is null only if that is null too.
        if (Picker is null) return;
        var path = await Picker.PickFileAsync(Loc.T("chartImport.pick"), "*");
        if (path is not null) await ReadAsync(path);
    }

    /// <summary>
    /// Decoding and parsing run off the calling thread. Only IO and access errors are caught; any
    /// other exception propagates to the caller.
    /// </summary>
    public async Task ReadAsync(string file)
    {
        Message = "";
        byte[] bytes;
        ChartFileContent content;
        try
        {
            bytes = await File.ReadAllBytesAsync(file);
            var name = Path.GetFileName(file);
            content = await Task.Run(() => ChartFile.Read(ChartFile.Decode(bytes)));
            Show(name, content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Saying *which* file could not be read is what tells them to close it
            // elsewhere or fix the permission.
            Clear();
            Message = Loc.T("chartImport.unreadable", Path.GetFileName(file), ex.Message);
        }
    }

    /// <summary>
    /// Plans against the current `_ledger` accounts, then rebuilds both lists. The fourth count
    /// adds kind conflicts to file problems: 1 conflict and 2 problems show as 3.
    /// </summary>
    private void Show(string source, ChartFileContent content)
    {
        Source = source;
        _changes = ChartFile.Plan(content.Lines, _ledger.Accounts);

        Rows.Clear();
        foreach (var c in _changes) Rows.Add(new ChartImportRow(c));

        Problems.Clear();
        foreach (var p in content.Problems) Problems.Add(ProblemText(p));
        HasProblems = Problems.Count > 0;
        HasRows = Rows.Count > 0;

        Counts = Loc.T("chartImport.counts",
            Count(ChartChangeKind.New), Count(ChartChangeKind.Changed),
            Count(ChartChangeKind.Same), Count(ChartChangeKind.KindConflict) + content.Problems.Count);
        // Same rows and conflicts alone leave the import disabled.
        CanImport = Count(ChartChangeKind.New) + Count(ChartChangeKind.Changed) > 0;
    }

    /// <summary>
    /// Message and IsOpen are left alone; callers set Message themselves.
    /// </summary>
    private void Clear()
    {
        _changes = Array.Empty<ChartChange>();
        Rows.Clear();
        Problems.Clear();
        HasProblems = false;
        HasRows = false;
        Source = "";
        Counts = "";
        CanImport = false;
    }

    /// <summary>
    /// Unknown codes fall to the bad-date text. A Line above zero prefixes the line number;
    /// otherwise the text stands alone.
    /// </summary>
    public static string ProblemText(ChartProblem problem)
    {
        var text = problem.Code switch
        {
            "noHeader" => Loc.T("chartImport.problem.noHeader"),
            "noNumberColumn" => Loc.T("chartImport.problem.noNumberColumn"),
            "noNameColumn" => Loc.T("chartImport.problem.noNameColumn"),
            "badNumber" => Loc.T("chartImport.problem.badNumber", problem.Text),
            "noName" => Loc.T("chartImport.problem.noName", problem.Text),
            "noKind" => Loc.T("chartImport.problem.noKind", problem.Text),
            "badKind" => Loc.T("chartImport.problem.badKind", problem.Text),
            "duplicate" => Loc.T("chartImport.problem.duplicate", problem.Text),
            "badCurrency" => Loc.T("chartImport.problem.badCurrency", problem.Text),
            "badAmount" => Loc.T("chartImport.problem.badAmount", problem.Text),
            _ => Loc.T("chartImport.problem.badDate", problem.Text),
        };
        return problem.Line > 0 ? Loc.T("chartImport.problem.line", problem.Line, text) : text;
    }

    /// <summary>
    /// Writes the changes. Nothing is overwritten but what was named — a row the engine
    /// did not list as New or Changed is left as it is.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        // The licence check runs before IsBusy is set, so a refusal never shows the busy state.
        if (!Licences.MayWrite(Module.Finance))
        {
            Message = Licences.Refusal(Loc.T("chartImport.needsLicence"));
            return;
        }
        IsBusy = true;
        try
        {
            (int Made, int Changed) result;
            // A return inside the using still disposes the database and runs the finally, so
            // IsBusy is reset.
            await using (var db = AppServices.OpenDb())
            {
                // Without a writer for this database, nothing is written and the review stays for
                // another try.
                if (AppServices.WriterFor(db) is not { } writer)
                {
                    Message = Loc.T("chartImport.reader");
                    return;
                }
                result = await WriteAsync(writer, _changes);
            }
            // Clearing after the write stops the same plan from being written twice; the callback
            // then reloads the ledger.
            Clear();
            Message = Loc.T("chartImport.done", result.Made, result.Changed);
            await _imported();
        }
        catch (HouseholdException ex)
        {
            TrailApp.Services.Problems.Log(ex);
            Message = Loc.T("chartImport.failed", TrailApp.Services.Problems.Describe(ex));
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Same and KindConflict changes are skipped, and the record id comes from the line's number.
    /// New sends all fields in one record. Changed splits the fields into chart fields and opening
    /// fields, so title plus opening makes two EditAsync calls but counts one change. A Changed
    /// entry with no fields writes nothing yet is still counted.
    /// </summary>
    public static async Task<(int Made, int Changed)> WriteAsync(IRecordWriter writer, IEnumerable<ChartChange> changes)
    {
        var made = 0;
        var changed = 0;
        foreach (var change in changes)
        {
            var uid = Mapping.AccountUid(change.Line.Number);
            if (change.Kind == ChartChangeKind.New)
            {
                await writer.EditAsync("account", uid, Json(change.Fields));
                made++;
            }
            else if (change.Kind == ChartChangeKind.Changed)
            {
                // One record for the chart itself and one for the opening line.
                var opening = change.Fields.Where(f => f.Key is "opening" or "openingDate")
                    .ToDictionary(f => f.Key, f => f.Value);
                var rest = change.Fields.Where(f => f.Key is not "opening" and not "openingDate")
                    .ToDictionary(f => f.Key, f => f.Value);
                if (rest.Count > 0) await writer.EditAsync("account", uid, Json(rest));
                if (opening.Count > 0) await writer.EditAsync("account", uid, Json(opening));
                changed++;
            }
        }
        return (made, changed);
    }

    /// <summary>
    /// Each value is serialized with System.Text.Json's default options.
    /// </summary>
    private static Dictionary<string, JsonElement> Json(IReadOnlyDictionary<string, object> fields) =>
        fields.ToDictionary(f => f.Key, f => JsonSerializer.SerializeToElement(f.Value));

    /// <summary>
    /// Saves the household's own chart where it has one, the template where it has none,
    /// both in the shell's own language.
    /// </summary>
    [RelayCommand]
    private async Task SaveFileAsync()
    {
        if (Picker is null) return;
        Message = "";
        // HasAccounts picks the household's own chart or the template, and the file name follows
        // the same choice.
        var content = HasAccounts
            ? ChartFile.Write(_ledger.Accounts, Language)
            : ChartTemplates.Household(Language);
        var name = HasAccounts
            ? Loc.T("chartImport.fileName") : ChartTemplates.FileName(Language);
        try
        {
            // A null path means the dialog was cancelled, so no message is set.
            var path = await Picker.SaveFileAsync(
                Loc.T("chartImport.saveTitle"), name, ChartFile.Encode(content), SaveKind.Csv);
            if (path is not null) Message = Loc.T("chartImport.saved", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here; others propagate.
            Message = Loc.T("print.failed", ex.Message);
        }
    }

    /// <summary>
    /// Walks `_changes` on every call, which is five times per Show.
    /// </summary>
    private int Count(ChartChangeKind kind) => _changes.Count(c => c.Kind == kind);
}

public partial class ImportConflictView : ObservableObject
{
    /// <summary>
    /// The values are captured once from the conflict. TakeTheirs starts false, so our value is
    /// kept unless the household picks theirs.
    /// </summary>
    public ImportConflictView(ImportConflict conflict)
    {
        Conflict = conflict;
        Label = ContactImportViewModel.FieldLabel(conflict.Field);
        Ours = conflict.Ours;
        Theirs = conflict.Theirs;
        OursText = Loc.T("people.import.ours", conflict.Ours);
        TheirsText = Loc.T("people.import.takeTheirs", conflict.Theirs);
    }

    public ImportConflict Conflict { get; }
    public string Label { get; }
    public string Ours { get; }
    public string Theirs { get; }
    public string OursText { get; }
    public string TheirsText { get; }

    [ObservableProperty] public partial bool TakeTheirs { get; set; }
}
