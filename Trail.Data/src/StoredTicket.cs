namespace Trail.Data;

using Trail.Engine;
using Trail.Engine.Business;
using Trail.Engine.Tickets;

/// <summary>One ticket, with the uid its record carries.</summary>
public sealed record StoredTicket(Guid Uid, Ticket Ticket);

/// <summary>
/// What the tickets screen reads: every ticket and every comment, joined.
///
/// Stages are joined too: a ticket whose stage is no longer on the `ticketStages` list -
/// or never was - reads as the list's first stage. A stored value is never rewritten.
/// Whether a ticket counts as open is derived from its stage: nothing is stored alongside it.
/// </summary>
public sealed record StoredTickets(
    IReadOnlyList<StoredTicket> Tickets,
    IReadOnlyDictionary<Guid, IReadOnlyList<(Guid Uid, TicketComment Comment)>> Comments,
    BusinessListSet Lists)
{
    /// <summary>
    /// Holds no tickets and no comments, and reads stages against the default lists, so a ticket
    /// asked of it reads as open unless its stage is finished in the defaults.
    /// </summary>
    public static readonly StoredTickets Empty = new(
        [],
        new Dictionary<Guid, IReadOnlyList<(Guid, TicketComment)>>(),
        BusinessListSet.Defaults);

    /// <summary>Whether the ticket is open, derived from its stage.</summary>
    public bool IsOpen(Ticket ticket) => !this.Lists.TicketStages.IsFinished(ticket.Stage);

    /// <summary>A ticket's comments, or none.</summary>
    public IReadOnlyList<(Guid Uid, TicketComment Comment)> Of(Guid ticket) =>
        this.Comments.TryGetValue(ticket, out var c) ? c : [];
}
