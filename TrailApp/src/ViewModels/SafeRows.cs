using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Sync;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One note in the list; the detail line joins the user name (or e-mail) and the first address's host.</summary>
public partial class SafeNoteRow : ObservableObject
{
    private readonly SafeViewModel page;

    public SafeNoteRow(SafeNote note, SafeViewModel page)
    {
        this.page = page;
        Note = note;
        // Parts left empty are dropped, so only one value shows without a separator, and a note
        // with neither user name, e-mail nor address has no detail.
        Detail = string.Join(" · ", new[]
        {
            note.Username.Length > 0 ? note.Username : note.Email,
            note.UrlList.Select(Trail.Engine.Passwords.SafeAddress.Host).FirstOrDefault() ?? "",
        }.Where(p => p.Length > 0));
    }

    public SafeNote Note { get; }

    public string Title => Note.Title;
    public string Detail { get; }
    public bool HasDetail => Detail.Length > 0;
    public bool IsLogin => Note.IsLogin;

    [ObservableProperty] private bool isSelected;

    [RelayCommand]
    private Task SelectAsync() => page.SelectAsync(this);
}

/// <summary>A grouping and the notes under it, ready for the list.</summary>
public sealed record SafeGroupRow(string Name, IReadOnlyList<SafeNoteRow> Notes);

/// <summary>
/// A grouping chip above the note list; choosing it shows that group's notes.
/// </summary>
public partial class SafeGroupChip : ObservableObject
{
    private readonly SafeViewModel page;

    public SafeGroupChip(string name, string label, SafeViewModel page)
    {
        this.page = page;
        Name = name;
        Label = label;
    }

    public string Name { get; }

    public string Label { get; }

    [ObservableProperty] private bool isSelected;

    [RelayCommand]
    private void Choose() => page.ShowGroup(Name);
}

/// <summary>A web address noted on the open note, printed so it is always in view.</summary>
public partial class SafeUrlRow : ObservableObject
{
    public SafeUrlRow(string url)
    {
        Url = url;
    }

    /// <summary>Exactly as noted, so what is shown is what is opened.</summary>
    public string Url { get; }

    /// <summary>
    /// Opening an address counts as using the Safe. Only a web address is handed out;
    /// any other scheme is left alone rather than opened.
    /// </summary>
    [RelayCommand]
    private async Task OpenAsync()
    {
        // Touch runs before the scheme check, so even an address that is not opened counts as
        // using the Safe.
        SafeSpace.Touch();

        var address = Url.Contains("://", StringComparison.Ordinal) ? Url : "https://" + Url;
        // Only http and https pass; a mailto, file or other scheme is left unopened, and nothing
        // opens without a picker.
        if (AppServices.Picker is { } picker
            && Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
            await picker.OpenUriAsync(uri);
    }
}
