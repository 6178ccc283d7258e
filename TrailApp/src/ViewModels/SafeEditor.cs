using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Passwords;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>One row in a safe note's version list.</summary>
public partial class SafeVersionRow(
    SafeVersion version, string when, string device,
    bool isCurrent, string changed, SafeViewModel page) : ObservableObject
{
    /// <summary>
    /// The version list row hands restoring to the page, which owns the stored notes.
    /// </summary>
    private readonly SafeViewModel _page = page;

    /// <summary>The version itself, for the page to open.</summary>
    public SafeVersion Version { get; } = version;

    /// <summary>When it was made, as shown to the user.</summary>
    public string When { get; } = when;

    /// <summary>The device that made it.</summary>
    public string Device { get; } = device;

    /// <summary>The old version's title.</summary>
    public string Title => Version.Title;

    /// <summary>The old version's body.</summary>
    public string Text => Version.Text;

    /// <summary>True if this version is a deletion.</summary>
    public bool IsDeleted => Version.Deleted;

    /// <summary>Which parts of it changed since the version before.</summary>
    public string Changed { get; } = changed;

    /// <summary>True if anything is listed as changed.</summary>
    public bool HasChanged => Changed.Length > 0;

    /// <summary>True if this version can be restored: it is not the current one and not a deletion.</summary>
    public bool CanRestore { get; } = !isCurrent && !version.Deleted;

    /// <summary>Restores the version.</summary>
    [RelayCommand] private Task RestoreAsync() => _page.RestoreAsync(Version);
}

/// <summary>
/// The card for editing a safe note: its name, body, group, web addresses,
/// login details and password.
/// </summary>
public partial class SafeEditor(SafeViewModel page) : EditSheet
{
    private readonly SafeViewModel _page = page;

    /// <summary>True if the note is new and not yet saved.</summary>
    [ObservableProperty] public partial bool IsNew { get; set; }

    /// <summary>The note's name.</summary>
    [ObservableProperty] public partial string Title { get; set; } = "";

    /// <summary>The note's body.</summary>
    [ObservableProperty] public partial string Text { get; set; } = "";

    /// <summary>The group the note is in.</summary>
    [ObservableProperty] public partial string Group { get; set; } = "";

    /// <summary>The note's web addresses, one to a line.</summary>
    [ObservableProperty] public partial string Urls { get; set; } = "";

    /// <summary>The account's name, on a login.</summary>
    [ObservableProperty] public partial string Username { get; set; } = "";

    /// <summary>The account's e-mail, on a login.</summary>
    [ObservableProperty] public partial string Email { get; set; } = "";

    /// <summary>The note's password.</summary>
    [ObservableProperty] public partial string Password { get; set; } = "";

    /// <summary>The authenticator's secret on the login; blank for none.</summary>
    [ObservableProperty] public partial string Totp { get; set; } = "";

    /// <summary>What went wrong on saving, to show on the card.</summary>
    [ObservableProperty] public partial string Message { get; set; } = "";

    /// <summary>The group names already made, to pick from – see <see cref="SafeViewModel.GroupNames"/>.</summary>
    [NotAnEdit]
    public IReadOnlyList<string> Groups => _page.GroupNames;

    /// <summary>True if the page has asked whether the note should really go.</summary>
    [ObservableProperty] [NotAnEdit] public partial bool IsConfirmingDelete { get; set; }

    /// <summary>True if the note is a login.</summary>
    [ObservableProperty] [NotAnEdit] public partial bool IsLogin { get; set; }

    /// <summary>True if the password is shown outright, and not as a row of dots.</summary>
    [ObservableProperty] [NotAnEdit] [NotifyPropertyChangedFor(nameof(PasswordChar))] public partial bool IsPasswordShown
        { get; set; }

    /// <summary>
    /// The character the password box's dots are drawn with – none if the
    /// password is shown.
    /// </summary>
    public char PasswordChar => IsPasswordShown ? '\0' : '•';

    /// <summary>Shows the login fields.</summary>
    [RelayCommand] private void ShowLogin() => IsLogin = true;

    /// <summary>Switches the password between shown and hidden.</summary>
    [RelayCommand] private void TogglePassword() => IsPasswordShown = !IsPasswordShown;

    /// <summary>Makes a password for the note.</summary>
    [RelayCommand] private void MakePassword()
    {
        // The password is shown at once so the user can see what was made before saving it.
        Password = SafeViewModel.NewPassword();
        IsPasswordShown = true;
    }

    /// <summary>The note as <see cref="Open"/> found it; null after <see cref="OpenNew"/>.</summary>
    private SafeNote? _before;

    /// <summary>The note it is a page for; null for a new one.</summary>
    public Guid? Uid { get; private set; }

    /// <summary>Opens a page for writing a <b>new</b> note, with nothing typed.</summary>
    public void OpenNew(bool login = false)
    {
        Uid = null;
        _before = null;
        IsNew = true;
        // Every field is cleared so nothing from the last note opened carries over into the new
        // one.
        Title = Text = Urls = Username = Email = Password = Totp = Message = "";
        // A new note starts in the group the page is showing, so it stays in view once saved.
        Group = _page.ShownGroup;
        IsLogin = login;
        // The delete question and a shown password are reset on each open, so a card never opens
        // already asking to delete or showing a password.
        IsConfirmingDelete = IsPasswordShown = false;
        // The group list may have grown since the card was last open, so the binding is told to
        // read it again.
        OnPropertyChanged(nameof(Groups));
        IsOpen = true;
    }

    /// <summary>Opens the card for editing <paramref name="note"/>.</summary>
    public void Open(SafeNote note)
    {
        // Uid and _before are set together; both null marks a new note, both set an existing one.
        Uid = note.Uid;
        _before = note;
        IsNew = false;
        (Title, Text, Group, Urls, Username, Email, Password, Totp) =
            (note.Title, note.Text, note.Group, note.Urls, note.Username, note.Email, note.Password, note.Totp);
        IsLogin = note.IsLogin;
        Message = "";
        IsConfirmingDelete = IsPasswordShown = false;
        OnPropertyChanged(nameof(Groups));
        IsOpen = true;
    }

    /// <summary>Saves the note and closes the page, or says what went wrong.</summary>
    [RelayCommand] private async Task SaveAsync()
    {
        // A name of only spaces counts as none, since it would be saved trimmed to empty.
        if (Title.Trim().Length == 0) { Message = Loc.T("safe.titleNeeded"); return; }

        // An authenticator's secret left half-typed would save fine, and a day later make
        // no code anyone is ready for: checking it now is what puts off finding that out then.
        if (Totp.Trim().Length > 0 && Trail.Engine.Passwords.Totp.Parse(Totp) is null)
        {
            // Blank is allowed and means no authenticator; only a non-blank secret that will not
            // parse stops the save.
            Message = Loc.T("safe.totpUnreadable"); return;
        }

        // One per line, trimmed, blank lines dropped.
        var urls = string.Join('\n', Urls.Split('\n', StringSplitOptions.RemoveEmptyEntries |
                                                       StringSplitOptions.TrimEntries));
        // A new note gets its id here, at save time, so an unsaved new note never has one; an
        // existing note keeps its Uid so the save replaces it. Title is trimmed, but the body and
        // password are kept exactly as typed, since spaces in either may matter.
        var note = new SafeNote(Uid ?? Guid.CreateVersion7(), Title.Trim(), Text)
            { Group = Group.Trim(), Urls = urls, Username = Username.Trim(), Email = Email.Trim(), Password = Password,
              Totp = Totp.Trim() };
        // The page returns null on success, and then the card closes; any message keeps the card
        // open with what was typed, so nothing is lost on a failed save. _before is passed so the
        // page can compare against the note as it was opened.
        if (await _page.SaveAsync(note, _before) is { } message) Message = message;
        else IsOpen = false;
    }

    /// <summary>Closes without saving.</summary>
    [RelayCommand] private void Cancel() => Unsaved.Leave();

    /// <summary>Shows the asking of whether to delete this note.</summary>
    [RelayCommand] private void AskDelete() => IsConfirmingDelete = true;

    /// <summary>Deletes the note and closes.</summary>
    [RelayCommand] private async Task DeleteAsync()
    {
        // A new note has nothing stored to delete, so the card only closes.
        if (Uid is { } uid) await _page.DeleteAsync(uid);
        IsOpen = false;
    }
}
