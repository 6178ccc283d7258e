using Trail.Engine.Business;

namespace Trail.Engine.Tickets;

/// <summary>The sheets of the support workbook.</summary>
public enum SupportSheet
{
    Tickets,
    TicketComments,
    Defects,
    DefectComments,
}

/// <summary>Why a row of the workbook was not taken.</summary>
public enum SupportTrouble
{
    NoTitle,
    Twice,
    NoRecord,
    NoTime,
    NoText,
    NamesNoTicket,
}

/// <summary>
/// The tickets, defects and their comments that one workbook holds, with the rows it skipped and
/// the fields its columns carry.
/// </summary>
public sealed record SupportBook(
    IReadOnlyList<Ticket> Tickets,
    IReadOnlyList<BookComment> TicketComments,
    IReadOnlyList<Defect> Defects,
    IReadOnlyList<BookComment> DefectComments)
{
    public IReadOnlyList<SupportSkip> Skipped { get; init; } = [];
    public IReadOnlySet<string> TicketFields { get; init; } = SupportWorkbook.AllTicketFields;
    public IReadOnlySet<string> DefectFields { get; init; } = SupportWorkbook.AllDefectFields;
    public bool HasTickets { get; init; } = true;
    public bool HasDefects { get; init; } = true;
}

/// <summary>A book built from the database, and how many texts were too long for a cell and left out.</summary>
public sealed record SupportExport(SupportBook Book, int TooLong);
