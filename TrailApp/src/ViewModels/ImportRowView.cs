using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.People;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One row of the import list: what the card says, and what the reader wants done.</summary>
public partial class ImportRowView : ObservableObject
{
    public ImportRowView(ImportCard row)
    {
        Row = row;
        Title = row.Card.Title;
        StatusText = row.Status switch
        {
            ImportStatus.New => Loc.T("people.import.new"),
            ImportStatus.Matched => Loc.T("people.import.found"),
            ImportStatus.Unsure => Loc.T("people.import.unsure"),
            _ => Loc.T("people.import.skipped"),
        };

        // Skip is always present and first, so the default lookup always has it to fall back to.
        var choices = new List<FilterChoice<ImportChoice>>
        {
            new(ImportChoice.Skip, Loc.T("people.import.skip")),
        };
        // Merge is offered only when there is a match to merge into. The list is always Skip, then
        // Merge if present, then AsNew.
        if (row.Match is { } match)
            choices.Add(new FilterChoice<ImportChoice>(
                ImportChoice.Merge,
                Loc.T("people.import.mergeWith", match.Title)));
        choices.Add(new FilterChoice<ImportChoice>(ImportChoice.AsNew, Loc.T("people.import.asNew")));
        Choices = choices;

        // The status decides the default: a new card is taken as new, a match is
        // merged when it changes anything, and anything else is skipped unless
        // the reader asks.
        Choice = choices.First(c => c.Value == row.Status switch
        {
            ImportStatus.New => ImportChoice.AsNew,
            ImportStatus.Matched when row.Merge.ChangesAnything => ImportChoice.Merge,
            _ => ImportChoice.Skip,
        });

        // Conflicts are filled only here, so HasConflicts, read once below, stays in step with
        // them.
        foreach (var conflict in row.Merge.Conflicts) Conflicts.Add(new ImportConflictView(conflict));
        HasConflicts = Conflicts.Count > 0;

        // Any other doubt value gives an empty text.
        Doubt = row.Doubt switch
        {
            ImportDoubt.SharedField => Loc.T("people.import.doubt.shared"),
            ImportDoubt.SameName => Loc.T("people.import.doubt.sameName"),
            ImportDoubt.OtherReach => Loc.T("people.import.doubt.otherReach"),
            _ => "",
        };

        // Either what the new person gets, what the matched person gains, or
        // that nothing new comes in.
        Changes = row.Status == ImportStatus.New
            ? Loc.T("people.import.makes", Summary(row.Merge))
            : row.Merge.ChangesAnything ? Loc.T("people.import.adds", Summary(row.Merge))
            : Loc.T("people.import.nothingNew");
    }

    public ImportCard Row { get; }
    public string Title { get; }
    public string StatusText { get; }
    public string Doubt { get; }
    public string Changes { get; }

    public IReadOnlyList<FilterChoice<ImportChoice>> Choices { get; }

    /// <summary>
    /// This is assigned in the constructor before it returns, so it is never null once built.
    /// </summary>
    [ObservableProperty] private FilterChoice<ImportChoice> choice = null!;

    /// <summary>The differences the reader has to choose between.</summary>
    public ObservableCollection<ImportConflictView> Conflicts { get; } = [];

    public bool HasConflicts { get; }

    private static string Summary(ImportMerge merge)
    {
        var parts = merge.Fills.Keys
            .Select(ContactImportViewModel.FieldLabel)
            .ToList();
        // Extra details are counted rather than listed. Two filled fields, three added details and
        // a photo give four parts: the two field labels, the count entry and the photo entry.
        if (merge.Added.Count > 0) parts.Add(Loc.T("people.import.moreDetails", merge.Added.Count));
        if (merge.Photo) parts.Add(Loc.T("people.photo"));
        // The summary is never empty: with no parts it falls back to the "nothing" text.
        return parts.Count == 0 ? Loc.T("people.import.nothing") : string.Join(", ", parts);
    }

    /// <summary>What the reader chose, as the engine is asked about it.</summary>
    public ImportDecision Decision() => new(
        Row.Card,
        Choice.Value,
        Row.Match,
        Conflicts.Where(c => c.TakeTheirs).Select(c => c.Conflict.Field)
            .ToHashSet(StringComparer.Ordinal));
}
