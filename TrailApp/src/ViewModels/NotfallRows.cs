/*
 * Builds the rows and choices behind the emergency sheet page: localized section headings, filter
 * pills, entry rows, area groupings and found sources awaiting import. Filter pills and entry rows
 * keep a reference to the shared NotfallViewModel and hand every command to it, so the page makes
 * all changes while the rows only show state. An entry row builds its document list once, when it
 * is constructed. A found source exposes an area, a title and a take flag that can be edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Notfall;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Section headings of the emergency sheet in the reader's language.</summary>
public static class NotfallWords
{
    /// <summary>
    /// Any section value without its own arm gets the papers heading.
    /// </summary>
    public static string Heading(NotfallSection section) => section switch
    {
        NotfallSection.First => Loc.T("notfall.section.first"),
        NotfallSection.Call => Loc.T("notfall.section.call"),
        NotfallSection.Care => Loc.T("notfall.section.care"),
        NotfallSection.Insurance => Loc.T("notfall.section.insurance"),
        NotfallSection.Money => Loc.T("notfall.section.money"),
        NotfallSection.Access => Loc.T("notfall.section.access"),
        _ => Loc.T("notfall.section.papers")
    };
}

/// <summary>One area choice in a picker.</summary>
public sealed record NotfallAreaChoice(string Key, string Label);

/// <summary>A pill in the filter row; sets the shared section filter.</summary>
public partial class NotfallFilterChip : ObservableObject
{
    private readonly NotfallViewModel page;

    public NotfallFilterChip(string key, string label, NotfallViewModel page)
    {
        this.page = page;
        Key = key;
        Label = label;
    }

    public string Key { get; }

    public string Label { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select() => page.FilterKey = Key;
}

/// <summary>One emergency entry with its own move, attachment and edit commands.</summary>
public partial class NotfallEntryRow : ObservableObject
{
    private readonly NotfallViewModel page;

    public NotfallEntryRow(NotfallEntry entry, Workspace space, bool canEdit, NotfallViewModel page)
    {
        this.page = page;
        Entry = entry;
        // Each stored path is resolved against the workspace in DocumentPaths order; the list is
        // fixed for this row's lifetime, so added or removed documents show only in a newly built
        // row.
        var items = new List<DocumentItem>();
        items.AddRange(entry.DocumentPaths.Select(p => DocumentItem.In(space, p)));
        Documents = items;
        CanEdit = canEdit;
    }

    public NotfallEntry Entry { get; }

    public string Title => Entry.Title;

    public string Text => Entry.Text;

    public bool HasText => !string.IsNullOrWhiteSpace(Entry.Text);

    public string Phone => Entry.Phone;

    public bool HasPhone => !string.IsNullOrWhiteSpace(Entry.Phone);

    public string Email => Entry.Email;

    public bool HasEmail => !string.IsNullOrWhiteSpace(Entry.Email);

    /// <summary>
    /// A blank or whitespace-only location gives an empty string, which matches HasLocation being
    /// false; otherwise the trimmed value fills the localized template.
    /// </summary>
    public string Location =>
        string.IsNullOrWhiteSpace(Entry.Location) ? "" : Loc.T("notfall.location", Entry.Location.Trim());

    public bool HasLocation => !string.IsNullOrWhiteSpace(Entry.Location);

    public IReadOnlyList<DocumentItem> Documents { get; }

    public bool CanEdit { get; }

    [RelayCommand]
    private void Edit() => page.Editor.Open(Entry);

    /// <summary>
    /// MoveUp passes a step of -1 and MoveDown a step of 1 to the page, which does the reordering.
    /// </summary>
    [RelayCommand]
    private Task MoveUpAsync() => page.MoveAsync(Entry, -1);

    [RelayCommand]
    private Task MoveDownAsync() => page.MoveAsync(Entry, 1);

    [RelayCommand]
    private Task AddDocumentsAsync() => page.AddDocumentsAsync(Entry);

    /// <summary>
    /// A null parameter finishes at once without calling the page; otherwise the document is
    /// removed by its path.
    /// </summary>
    [RelayCommand]
    private Task RemoveDocumentAsync(DocumentItem item) =>
        item is null ? Task.CompletedTask : page.RemoveDocumentAsync(Entry, item.Path);

    [RelayCommand]
    private Task OpenDocumentAsync(DocumentItem item) => DocumentItem.OpenAsync(item);
}

/// <summary>One area heading with the entries inside it.</summary>
public sealed record NotfallSectionView(
    NotfallArea Area,
    IReadOnlyList<NotfallEntryRow> Entries,
    bool CanChange)
{
    public string Heading => Area.Title;

    /// <summary>
    /// An area with zero entries is still listed, with IsEmpty true.
    /// </summary>
    public bool IsEmpty => Entries.Count == 0;
}

/// <summary>
/// One found source: the area and title it would file under, and whether it
/// comes across.
/// </summary>
public partial class NotfallFound : ObservableObject
{
    /// <summary>
    /// Choices is the list of areas the picker offers; area and title start at the proposed filing.
    /// </summary>
    public NotfallFound(string path, NotfallAreaChoice area, string title,
        IReadOnlyList<NotfallAreaChoice> choices)
    {
        Path = path;
        Area = area;
        Title = title;
        // A found source starts as taken, so it is skipped only if Take is cleared.
        Take = true;
        Choices = choices;
    }

    public string Path { get; }

    [ObservableProperty]
    public partial NotfallAreaChoice Area { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; }

    [ObservableProperty]
    public partial bool Take { get; set; }

    public IReadOnlyList<NotfallAreaChoice> Choices { get; }
}
