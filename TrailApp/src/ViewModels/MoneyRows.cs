using Markdig;
using Trail.Data;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Support this purchase settles, packaged for the detail screen.</summary>
public sealed record SettlingBill(Stored<Trail.Engine.Money.Bill> Stored, string Name, string When, string Amount, string Status)
{
    public static IReadOnlyList<SettlingBill> For(Trail.Engine.Money.Purchase purchase, IEnumerable<Stored<Trail.Engine.Money.Bill>> bills)
    {
        // Today is read once so every bill in the list is judged against the same day.
        var today = Writes.Today;
        // Bills without an issue date sort as an empty string, so they come first; ordinal
        // comparison keeps the order independent of culture.
        return [.. bills.Where(b => Trail.Engine.Money.Bills.Settles(b.Record, purchase)).OrderBy(b => b.Record.IssueDate ?? "", StringComparer.Ordinal)
            .Select(stored =>
            {
                var bill = stored.Record;
                // The 7 is passed to the status rule for every bill alike; changing it here
                // changes only this screen's statuses.
                var status = Trail.Engine.Money.Bills.StatusOf(bill, today, 7);
                return new SettlingBill(stored,
                    bill.CompanyTitle ?? bill.Title,
                    bill.IssueDate is { } issued ? Loc.T("money.issued", Formats.Date(issued)) : bill.Title,
                    Formats.Money(bill.Amount, bill.Currency),
                    Categories.Status(status));
            })];
    }
}

/// <summary>A document row that opens the file it names.</summary>
public sealed record DocumentItem(string Path, string Name, bool IsHere)
{
    public bool IsMissing => !IsHere;

    /// <summary>The workspace the document was added from, if any.</summary>
    public Workspace? Space { get; init; }

    /// <summary>
    /// IsHere is fixed when the row is built; a file added or removed later is not reflected until
    /// a new row is made.
    /// </summary>
    public static DocumentItem Of(string path) => new(path, System.IO.Path.GetFileName(path), AppServices.AttachmentFile(path) is not null);

    /// <summary>A record's document, in its own record's space. The workspace rides with the
    /// item, so opening it finds the file wherever that space keeps it.</summary>
    public static DocumentItem In(Workspace space, string path)
        => new(path, System.IO.Path.GetFileName(path), FileIn(space, path) is not null) { Space = space };

    private static string? FileIn(Workspace space, string path) => space.AttachmentPlaces.Locate(path);

    /// <summary>
    /// Open the file this row names, in the workspace it was added from (recorded on the
    /// row), or this device's folders for a path recorded elsewhere.
    /// </summary>
    public static async Task OpenAsync(DocumentItem? item)
    {
        if (item is null) return;
        // Without a picker service nothing opens and no error is raised.
        if (AppServices.Picker is not { } picker) return;
        // A row that carries a workspace is looked up only in that workspace's attachment places,
        // never in this device's folders, so the same path can resolve to different files
        // depending on where the row was built.
        var file = item.Space is { } space ? FileIn(space, item.Path) : AppServices.AttachmentFile(item.Path);
        if (file is not null) await picker.OpenFileAsync(file);
    }
}

/// <summary>A summary figure for the money overview.</summary>
public record MoneyStat(string Label, string Value, bool Warn = false);

/// <summary>A bill as shown in the money overview.</summary>
public record BillRow(Stored<Trail.Engine.Money.Bill> Stored, Trail.Engine.Money.BillStatus State,
    string Name, string Reference, string Dates, string Amount, string Status)
{
    /// <summary>First document path that is not all whitespace.</summary>
    public DocumentItem? Document { get; } = Stored.Record.DocumentPaths
        .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p))?.Trim() is { } docPath
        ? DocumentItem.Of(docPath)
        : null;

    public bool IsEntered { get; init; }

    /// <summary>
    /// An entered bill is not flagged overdue even when its status says so.
    /// </summary>
    public bool IsOverdue => State == Trail.Engine.Money.BillStatus.Overdue && !IsEntered;
    /// <summary>Mark-entered is offered while the bill is outstanding.</summary>
    public bool CanMarkEntered => Trail.Engine.Money.Bills.IsOutstanding(State);
    public string EnteredAction => IsEntered ? Loc.T("money.unmarkEntered") : Loc.T("money.markEntered");

    public bool IsPaid => State == Trail.Engine.Money.BillStatus.Paid;
    /// <summary>
    /// Paid can be marked or changed in every state except void, including when already paid.
    /// </summary>
    public bool CanMarkPaid => State != Trail.Engine.Money.BillStatus.Cancelled;
    public string PaidAction => IsPaid ? Loc.T("money.changePaid") : Loc.T("money.markPaid");
    public bool HasDocument => Document is not null;
}

public record BillSection(string Heading, IReadOnlyList<BillRow> Rows);
