using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Money;
using TrailApp.Services;
using static TrailApp.ViewModels.Writes;

namespace TrailApp.ViewModels;

/// <summary>One piece of text the person keeps about an entry,
/// opening as text and turning into a box to write in when they want
/// to say more.</summary>
/// <remarks>Who supplies the workspace to read in is the page, not
/// the piece, which is common to several pages.</remarks>
public partial class NoteTextViewModel : ObservableObject
{
    private int _loads;
    private string _about = "";

    /// <summary>Raised only for a saved edit.</summary>
    public event Action? Saved;

    /// <summary>Raised with the piece that opens for editing, and with
    /// null when an open piece closes; AnySaved is raised for any saved
    /// edit at all.</summary>
    public static event Action<NoteTextViewModel?>? EditorChanged;
    public static event Action? AnySaved;

    /// <summary>The workspace to read from and write to, supplied by
    /// whichever page holds the piece, and what may be edited there.
    /// Resolved when looked for, so a change of place is seen next
    /// time. The default is the private workspace.</summary>
    public Func<Workspace?>? Space { get; init; }
    public Func<bool>? MayEdit { get; init; }

    private Workspace? Home => Space?.Invoke() ?? AppServices.Private;

    [ObservableProperty] private string title = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasText), nameof(IsShown))] private string text = "";
    /// <summary>What the open box shows — our copy altogether, so
    /// what is on the record never changes until Save succeeds.</summary>
    [ObservableProperty] private string draft = "";
    /// <summary>Whether the box to write in shows instead of the read
    /// text.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShown), nameof(IsReading))] private bool isEditing;
    /// <summary>Whether Save may commit.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShown))] private bool canEdit = true;
    /// <summary>Whether a note has been loaded; see LoadAsync.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShown))] private bool hasNote;
    [ObservableProperty] private string message = "";

    /// <summary>Whether there is any text to read.</summary>
    public bool HasText => Text.Length > 0;
    /// <summary>Whether the read text shows.</summary>
    public bool IsReading => !IsEditing;
    /// <summary>Shown when a note is loaded and there is something to
    /// read, or the person may write it.</summary>
    public bool IsShown => HasNote && (HasText || CanEdit || IsEditing);

    /// <summary>Reads the piece's text for an entry. Loads are numbered
    /// so one that finishes after a later load or a Clear is
    /// dropped.</summary>
    public async Task LoadAsync(TrailDb db, string about, string importedPath, string title = "")
    {
        // Numbered before the await, so every later call or Clear is seen by the check after it.
        _loads++;
        var serial = _loads;
        var result = await NoteText.ReadAsync(db, about, importedPath);
        // A load that started before a later load or a Clear is stale once the counter has moved
        // on, so its result is dropped here rather than overwriting newer state.
        if (serial != _loads) return;
        // A reload of the entry being edited refreshes only the read text; the open draft and the
        // editor stay as they are.
        if (IsEditing && about == _about) { Text = result; return; }

        // Switching to another entry while editing closes the editor, so listeners hear the null
        // before the piece resets.
        if (IsEditing) EditorChanged?.Invoke(null);
        _about = about; Title = title;
        IsEditing = false; Message = "";
        // The page's own rule wins; without one, editing follows the workspace, and no workspace
        // means read-only.
        CanEdit = MayEdit?.Invoke() ?? (Home?.CanEdit == true);
        HasNote = true;
        Text = result;
    }

    public async Task LoadAsync(string about, string importedPath, string title = "")
    {
        var home = Home;
        // With no workspace to read, the piece goes back to "not loaded" instead of keeping an
        // earlier entry's note.
        if (home == null) { Clear(); return; }
        await using var db = home.OpenDb();
        await LoadAsync(db, about, importedPath, title);
    }

    /// <summary>Back to "not loaded" — the page's Clear. Bumps the
    /// read-in-progress counter so one landing afterwards cannot show
    /// another entry's note.</summary>
    public void Clear()
    { _loads++;
        if (IsEditing) EditorChanged?.Invoke(null);
        _about = "";
        HasNote = false;
        IsEditing = false;
        Text = Draft = Message = ""; }

    [RelayCommand]
    private void Edit()
    {
        // Draft starts as a copy of the record, so Cancel or a failed save never alters Text.
        if (!CanEdit || !HasNote) return;
        Draft = Text; Message = "";
        IsEditing = true; EditorChanged?.Invoke(this);
    }

    public UnsavedChanges Unsaved => _unsaved ??= new UnsavedChanges(() => Draft, Close);
    private UnsavedChanges? _unsaved;

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    private void Close()
    {
        if (IsEditing) EditorChanged?.Invoke(null);
        IsEditing = false; Draft = ""; Message = "";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // An empty subject means nothing is loaded, so there is no note to write to.
        if (!IsEditing || !CanEdit || _about.Length == 0) return;
        // Line endings are normalised and trailing space dropped before comparing, so a draft that
        // differs from the record only in those is closed without a write.
        var draft = Draft.Replace("\r\n", "\n").TrimEnd();
        if (draft == Text) { Close(); return; }
        var about = _about;
        try
        {
            var home = Home; if (home == null) return;
            await using var db = home.OpenDb();
            var writer = home.WriterFor(db);
            // With no writer the edit stays open and the draft is kept.
            if (writer == null) return;
            await writer.EditAsync("noteText", Mapping.NoteTextUid(_about),
                new Dictionary<string, System.Text.Json.JsonElement> { ["about"] = Json(_about), ["text"] = Json(draft) });
            // The record text changes only after the write returns; a throw leaves Text untouched
            // and shows the error in Message.
            // Another entry loaded or a Clear while the write ran leaves the shown piece as it is.
            if (about == _about && IsEditing)
            {
                Text = draft;
                EditorChanged?.Invoke(null); IsEditing = false; Draft = "";
            }
            Saved?.Invoke();
            AnySaved?.Invoke();
        }
        catch (System.Exception e) { Message = e.Message; }
    }

    /// <summary>
    /// Keeps the unsaved-changes tracker in step with every way the editor opens or closes.
    /// </summary>
    partial void OnIsEditingChanged(bool value)
    { if (value) Unsaved.Opened(); else Unsaved.Closed(); }
}
