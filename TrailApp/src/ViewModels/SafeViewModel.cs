using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Passwords;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The safe space (vault) — the household’s shared logins on their device.</summary>
public partial class SafeViewModel : ViewModelBase
{
    /// <summary>The safe’s login fields in display order — what a version’s change list names.</summary>
    private static readonly string[] LoginFields = ["group", "urls", "username", "email", "password", "totp"];

    private IReadOnlyList<SafeNote> _notes = [];
    private TotpKey _totp;

    /// <summary>What time it is — swappable only for tests driving TOTP across windows.</summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>The note editor — one panel, reached from the list and reused for every save.</summary>
    public SafeEditor Editor { get; }

    /// <summary>Raised after a note is saved or deleted — tells the shell to refresh the search box,
    /// which reaches the safe from the same index.</summary>
    public event Action Changed;

    public SafeViewModel() { Editor = new SafeEditor(this); SafeSpace.Changed += () => Dispatcher.UIThread.Post(() => LoadAsync()); }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLocked))]
    private bool isUnlocked;

    /// <summary>True while a note may be written HERE: the key is present AND the privilege says so.</summary>
    [ObservableProperty] private bool canWrite;

    /// <summary>Why not, when it may not: what to do, not “forbidden”.</summary>
    [ObservableProperty] private string writeHint = "";

    public bool IsLocked => !IsUnlocked;

    /// <summary>What you type in the window’s own search box; the shell mirrors it into the toolbar.</summary>
    [ObservableProperty] private string search = "";

    [ObservableProperty] private string message = "";

    /// <summary>Records this device could not read — honest, never merged away.</summary>
    [ObservableProperty] private string status = "";

    [ObservableProperty] private bool isUnlocking;

    /// <summary>Every note that passes the filter, as rows.</summary>
    public ObservableCollection<SafeNoteRow> Notes { get; } = [];

    /// <summary>The same notes, grouped by their <c>group</c> field — one section each, alphabetical.</summary>
    public ObservableCollection<SafeGroupRow> GroupedNotes { get; } = [];

    /// <summary>The chips above the grid: “all” plus every group that has notes.</summary>
    public ObservableCollection<SafeGroupChip> GroupChips { get; } = [];

    /// <summary>Whether the grid is worth chipping — a single group (or none) needs no filter.</summary>
    public bool HasGroups => GroupChips.Count > 2;

    /// <summary>Which group the grid shows; empty is the all-groups filter, not the unnamed group.</summary>
    [ObservableProperty] private string shownGroup = "";

    /// <summary>All the notes that are here — the list the detail panel reads through.</summary>
    public IReadOnlyList<SafeNote> Entries => _notes;

    /// <summary>The groups there are, alphabetical — for an editor’s suggestions; no note keeps a list of its own.</summary>
    public IReadOnlyList<string> GroupNames =>
        _notes.Select(n => n.Group).Where(g => g.Length > 0)
              .Distinct(StringComparer.CurrentCultureIgnoreCase)
              .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>The note whose detail the panel shows — NOT the same object as a row; rows are
    /// rebuilt on every filter. Equality is by uid everywhere (SafeNote is a record).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected), nameof(IsSelectedLogin),
        nameof(HasUsername), nameof(HasEmail), nameof(HasPassword), nameof(HasSelectedGroup),
        nameof(HasSelectedText), nameof(ShownPassword))]
    private SafeNote selected;

    public bool HasSelected => Selected is not null;
    public bool IsSelectedLogin => Selected?.IsLogin == true;
    public bool HasUsername => Selected?.Username.Length > 0;
    public bool HasEmail => Selected?.Email.Length > 0;
    public bool HasPassword => Selected?.Password.Length > 0;
    public bool HasSelectedGroup => Selected?.Group.Length > 0;
    public bool HasSelectedText => Selected?.Text.Length > 0;

    /// <summary>Show the clear-text current password — off by default, like any secret field.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShownPassword))]
    private bool isPasswordShown;

    /// <summary>What the password field shows — dots until the eye-tile reveals it, like Logins.</summary>
    public string ShownPassword =>
        Selected?.Password is { Length: > 0 } pw ? (IsPasswordShown ? pw : new string('•', 10)) : "";

    [ObservableProperty] private bool hasTotp;
    [ObservableProperty] private string totpCode = "";
    [ObservableProperty] private string totpLeft = "";

    /// <summary>The selected note’s URLs as copyable rows.</summary>
    public ObservableCollection<SafeUrlRow> SelectedUrls { get; } = [];

    [ObservableProperty] private bool isShowingHistory;

    /// <summary>The selected note’s versions, newest first — what each restores.</summary>
    public ObservableCollection<SafeVersionRow> History { get; } = [];

    [ObservableProperty] private bool isEmpty;

    /// <summary>Recompute the code from the clock — called per second while the safe is shown.</summary>
    public void Tick()
    {
        // With no key both texts are emptied, so a previous note's code never lingers.
        if (_totp is null) { TotpCode = TotpLeft = ""; return; }
        var code = Totp.Code(_totp, Clock().ToUnixTimeSeconds());
        // A six-digit code is shown as "123 456"; any other length is shown unsplit.
        TotpCode = code.Code.Length == 6 ? string.Concat(code.Code.AsSpan(0, 3), " ", code.Code.AsSpan(3)) : code.Code;
        TotpLeft = Loc.T("safe.totpLeft", code.SecondsLeft);
    }

    /// <summary>The safe’s content, as rows — decrypted each time it is shown.</summary>
    public async Task LoadAsync()
    {
        IsUnlocked = SafeSpace.IsUnlocked;

        var space = SafeSpace.Current;
        if (space is null)
        {
            // Locked — there is no content, not an empty one; only the sealed title remains.
            _notes = [];
            Selected = null;
            IsShowingHistory = false;
            History.Clear();
            // Closing the editor here drops whatever was typed, since the key to seal it is gone.
            if (Editor.IsOpen) Editor.IsOpen = false;
            CanWrite = false; WriteHint = ""; Status = "";
            Fill();
            return;
        }

        var (notes, unreadable) = await SafeSpace.NotesAsync(space);
        _notes = notes;
        CanWrite = SafeSpace.CanWrite(space);
        // The device's household status takes precedence over edit rights: with no household or a
        // revoked device, having edit rights does not help, so the hint points at the household
        // and not at the key.
        WriteHint = CanWrite ? "" : space.Device.Status switch
        {
            DeviceStatus.Alone or DeviceStatus.Waiting => Loc.T("safe.noHousehold"),
            _ => space.CanEdit ? Loc.T("safe.noKey") : Loc.T("safe.readOnly"),
        };
        // Honest, not silent — but only what WE saw: a blob this build understands will decrypt
        // just fine next time, so “the others see these” would be the dangerous lie.
        Status = unreadable > 0 ? Loc.T("safe.unreadable", unreadable) : "";

        // Selection is kept by uid, not by reference: the reloaded notes are new objects, and a
        // note that vanished (deleted elsewhere) drops the selection to null.
        var shown = Selected;
        if (shown is not null) Selected = _notes.FirstOrDefault(n => n.Uid == shown.Uid);

        Fill();
        // An open history follows the reloaded note, so a sync or save shows the newest versions
        // without reopening the panel.
        if (IsShowingHistory && Selected is { } note) await ShowHistoryAsync(note);
    }

    private static bool Matches(SafeNote note, string words) =>
        words.Length == 0 || new[] { note.Title, note.Text, note.Group, note.Urls, note.Username, note.Email }
            .Any(f => f.Contains(words, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>Rebuild rows from the filtered notes — one <see cref="SafeNoteRow"/> per note so
    /// selection survives every refresh.</summary>
    private void Fill()
    {
        var words = Search.Trim();
        var groups = GroupNames;
        // A group can vanish after a delete or sync; falling back to all groups keeps the grid
        // from showing nothing with no chip selected.
        if (ShownGroup.Length > 0 && !groups.Contains(ShownGroup, StringComparer.CurrentCultureIgnoreCase))
            ShownGroup = "";

        GroupChips.Clear();
        // Chips are built only when some note has a group; HasGroups then needs "all" plus at
        // least two groups, so a single group shows no chips.
        if (groups.Count > 0)
        {
            GroupChips.Add(new SafeGroupChip("", Loc.T("safe.allGroups"), this) { IsSelected = ShownGroup.Length == 0 });
            foreach (var name in groups)
                GroupChips.Add(new SafeGroupChip(name, name, this)
                    { IsSelected = string.Equals(name, ShownGroup, StringComparison.CurrentCultureIgnoreCase) });
        }
        OnPropertyChanged(nameof(HasGroups));

        Notes.Clear();
        GroupedNotes.Clear();
        foreach (var group in _notes
                     .Where(n => Matches(n, words)
                                 && (ShownGroup.Length == 0 || string.Equals(n.Group, ShownGroup, StringComparison.CurrentCultureIgnoreCase)))
                     .GroupBy(n => n.Group, StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(g => g.Key.Length == 0).ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var rows = group.OrderBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase)
                            .Select(note => new SafeNoteRow(note, this)
                            {
                                IsSelected = note.Uid == Selected?.Uid,
                            })
                            .ToList();

            foreach (var row in rows) Notes.Add(row);
            GroupedNotes.Add(new SafeGroupRow(group.Key.Length > 0 ? group.Key : Loc.T("safe.noGroup"), rows));
        }

        // Empty means the unlocked safe holds no notes at all, not that the filter matched none;
        // while locked it stays false.
        IsEmpty = IsUnlocked && _notes.Count == 0;
    }

    partial void OnSearchChanged(string value) { SafeSpace.Touch(); Fill(); }

    partial void OnSelectedChanged(SafeNote value)
    {
        IsPasswordShown = false;
        SelectedUrls.Clear();
        foreach (var url in value?.UrlList ?? Array.Empty<string>()) SelectedUrls.Add(new SafeUrlRow(url));
        // A new selection always hides the password again and re-parses the TOTP; a note without a
        // usable key leaves _totp null.
        _totp = Totp.Parse(value?.Totp);
        HasTotp = _totp is not null;
        Tick();
    }

    public void ShowGroup(string name) { SafeSpace.Touch(); ShownGroup = name; Fill(); }

    [RelayCommand]
    private async Task UnlockAsync()
    {
        // Guards against a second unlock while one is running; the flag is cleared in finally so a
        // refused secret does not leave the button dead.
        if (IsUnlocking) return;
        IsUnlocking = true;
        Message = "";
        try
        {
            var space = await SafeSpace.UnlockAsync();
            await LoadAsync();

            // A sync from elsewhere may bring notes that were not here yet — show them when they land.
            space.Sync.Synced += report => Dispatcher.UIThread.Post(() =>
            {
                // The handler outlives a lock; checking the space by reference keeps a sync from
                // an earlier unlock from reloading a different or locked safe. Only syncs that
                // applied something cause a reload.
                if (report.Applied > 0 && ReferenceEquals(SafeSpace.Current, space)) LoadAsync();
            });
            space.Sync.Start();
        }
        catch (SecretRefusedException ex)
        {
            Problems.Log(ex);   // the exact reason belongs in the log, not on the lock screen
            Message = ex.Shown;
        }
        catch (SpaceKeysMissingException)
        {
            Message = Loc.T("safe.keysMissing");
        }
        finally { IsUnlocking = false; }
    }

    [RelayCommand]
    private async Task LockAsync()
    {
        await SafeSpace.LockAsync();
        await LoadAsync();
    }

    /// <summary>Called by the host on every user activity and on every window re-activation:
    /// SafeSpace auto-locks after idle, so the safe drops back to its lock screen —
    /// but never with a note open, so nothing in the panel is left half-typed.</summary>
    public async Task LockIfIdleAsync()
    {
        // Never locks while the editor is open, so an idle timeout cannot throw away a
        // half-written note.
        if (SafeSpace.IsIdle && !Editor.IsOpen) await LockAsync();
    }

    public async Task SelectAsync(SafeNoteRow row)
    {
        SafeSpace.Touch();
        Selected = row.Note;
        // Rows are compared by reference because they are rebuilt on every Fill; the row passed in
        // is one of the current ones.
        foreach (var r in Notes) r.IsSelected = ReferenceEquals(r, row);
        if (IsShowingHistory) await ShowHistoryAsync(row.Note);
    }

    [RelayCommand]
    private void CloseNote() { Selected = null; IsShowingHistory = false; Fill(); }

    [RelayCommand]
    private void NewNote() { SafeSpace.Touch(); if (CanWrite) Editor.OpenNew(); }

    /// <summary>Same editor, a login top template — named boxes, a password with a generator.</summary>
    [RelayCommand]
    private void NewLogin() { SafeSpace.Touch(); if (CanWrite) Editor.OpenNew(login: true); }

    [RelayCommand]
    private void EditNote() { SafeSpace.Touch(); if (CanWrite && Selected is { } note) Editor.Open(note); }

    [RelayCommand]
    private void TogglePassword() { SafeSpace.Touch(); IsPasswordShown = !IsPasswordShown; }

    /// <summary>What a copy shelf-button puts aboard — the TOTP as its CURRENT code (recomputed
    /// on the spot), the other fields as stored. Nothing is copied on lock. Empty = nothing.</summary>
    public string ValueToCopy(string field)
    {
        SafeSpace.Touch();
        if (Selected is null) return "";
        // Tick runs first so the copied code is the current window's, and the display space is
        // removed before copying.
        if (field == "totp") { Tick(); return TotpCode.Replace(" ", ""); }
        // Only these fields may be copied; anything else, urls included, yields an empty string.
        if (field is not ("username" or "email" or "password" or "text")) return "";
        return Selected.Get(field);
    }

    [RelayCommand]
    private async Task ToggleHistoryAsync()
    {
        SafeSpace.Touch();
        IsShowingHistory = !IsShowingHistory;
        if (IsShowingHistory && Selected is { } note) await ShowHistoryAsync(note);
    }

    private static string FieldName(string field) => field switch
    {
        "group" => Loc.T("safe.field.group"),
        "urls" => Loc.T("safe.field.urls"),
        "username" => Loc.T("safe.field.username"),
        "email" => Loc.T("safe.field.email"),
        "password" => Loc.T("safe.field.password"),
        _ => Loc.T("safe.field.totp"),
    };

    /// <summary>Fill <see cref="History"/> for a note — each version with when, where from and
    /// which login fields it changed against the one before it.</summary>
    private async Task ShowHistoryAsync(SafeNote note)
    {
        var space = SafeSpace.Current;
        if (space is null) return;

        var versions = await SafeSpace.HistoryAsync(space, note.Uid);
        History.Clear();
        for (var i = 0; i < versions.Count; i++)
        {
            var version = versions[i];
            // The HLC wall part is Unix milliseconds; only it is shown, the counter that orders
            // equal walls is dropped.
            var wall = Hlc.Parse(version.Hlc).Wall;
            // Versions arrive newest first, so the one before a version is the next index; the
            // oldest has none, and then every non-empty login field counts as changed.
            var older = i + 1 < versions.Count ? versions[i + 1].Note : null;
            var changed = string.Join(", ", LoginFields
                .Where(f => older is null ? version.Note.Get(f).Length > 0 : version.Note.Get(f) != older.Get(f))
                .Select(FieldName));
            History.Add(new SafeVersionRow(version,
                Formats.Moment(DateTimeOffset.FromUnixTimeMilliseconds(wall).LocalDateTime),
                SafeSpace.DeviceName(space, version.Device),
                i == 0,
                changed.Length > 0 ? Loc.T("safe.changedFields", changed) : "",
                this));
        }
    }

    /// <summary>Save a plain note’s title and text — returns the reason when it could not, else null.</summary>
    public Task<string> SaveAsync(Guid uid, string title, string text)
    {
        var before = _notes.FirstOrDefault(n => n.Uid == uid);
        // An unknown uid builds a new note; a known one keeps all its other fields and replaces
        // only title and text.
        return SaveAsync((before ?? new SafeNote(uid, title, text)) with { Title = title, Text = text }, before);
    }

    /// <summary>Seal and write a note — returns the reason when it could not, else null.</summary>
    public async Task<string> SaveAsync(SafeNote note, SafeNote before)
    {
        SafeSpace.Touch();
        var space = SafeSpace.Current;
        if (space is null) return Loc.T("safe.locked");

        try
        {
            await using var db = space.OpenDb();
            var writer = space.WriterFor(db);
            // No writer means this device may not write right now, even if CanWrite was true when
            // the editor opened.
            if (writer is null) return Loc.T("safe.readOnly");
            await writer.EditAsync("safe", note.Uid, SafeSpace.Sealed(space, note, before));
        }
        catch (HouseholdException ex)
        {
            Problems.Log(ex);
            // Every household error other than a folder that is away is reported as a missing key.
            return ex.Error == HouseholdError.FolderAway ? Loc.T("safe.folderAway") : Loc.T("safe.noKey");
        }

        await LoadAsync();
        // LoadAsync kept the old selection by uid; this reselects the saved note, which makes a
        // new note selected too.
        Selected = _notes.FirstOrDefault(n => n.Uid == note.Uid);
        Fill();
        Changed?.Invoke();
        return null;
    }

    public async Task DeleteAsync(Guid uid)
    {
        SafeSpace.Touch();
        var space = SafeSpace.Current;
        if (space is null) return;

        await using (var db = space.OpenDb())
        {
            var writer = space.WriterFor(db);
            if (writer is null) return;
            await writer.DeleteAsync("safe", uid);
        }

        // The selection is dropped only when the deleted note is the one shown; other deletions
        // keep the panel open.
        if (Selected?.Uid == uid)
        {
            Selected = null;
            IsShowingHistory = false;
        }
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>Bring an older version back — saved as a new version of the selected note.</summary>
    public async Task RestoreAsync(SafeVersion version)
    {
        if (Selected is not { } current) return;
        // The restored version keeps the current uid and is sealed against the current note, so it
        // becomes a new newest version rather than rewriting history.
        var error = await SaveAsync(version.Note with { Uid = current.Uid }, current);
        if (error is not null) Message = error;
    }

    /// <summary>A fresh 20-character password with at least one lower, upper, digit and symbol —
    /// look-alike characters left out.</summary>
    public static string NewPassword()
    {
        const string lower = "abcdefghijkmnopqrstuvwxyz";
        const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string digits = "23456789";
        const string symbols = "-_.:!?+*#%";

        string password;
        // Draws from the 75-character alphabet with RandomNumberGenerator and redraws until every
        // class appears; at worst about 5% of draws lack digits, so a redraw is rarely needed and
        // the result stays uniform among passwords that hold all four classes.
        do password = RandomNumberGenerator.GetString(lower + upper + digits + symbols, 20);
        while (!password.Any(lower.Contains) || !password.Any(upper.Contains)
               || !password.Any(digits.Contains) || !password.Any(symbols.Contains));
        return password;
    }
}
