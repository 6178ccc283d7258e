namespace Trail.Data;

using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using Trail.Engine.Business;
using Trail.Engine.Tickets;

/// <summary>
/// Tickets and their comments.
///
/// A ticket is a record, so one edited on several computers at once keeps all of its edits: the
/// last save to reach cloud storage no longer takes with it every ticket the others wrote. A
/// comment is a record too - appended by whoever opens the ticket, under any login - and joins to
/// its ticket through a `ticket` field holding its uid.
/// </summary>
public static class TicketStore
{
    public const string Family = "ticket";
    public const string CommentFamily = "ticketComment";
    public const string Source = "business";
    public const string BoardField = "board";

    /// <summary>Every field a ticket's record names, written whether or not it has a value.</summary>
    public static readonly IReadOnlyList<string> Fields =
    [
        "title", "number", "stage", "type", "prio", "owner", "country", "deadline", "created", "done", "closed",
        "detected", "defect", "target", "escalated", "ir", "outcome", "impact", "sourceId",
    ];

    /// <summary>Every field a comment's record names. The ticket's uid rides in `ticket`; `created` is the version.</summary>
    public static readonly IReadOnlyList<string> CommentFields =
        ["ticket", "created", "author", "text", "sourceId"];

    /// <summary>
    /// Web defaults use camelCase names, so the serialized ticket's properties line up with the
    /// lowercase names in Fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Every named field, with fields that have no value written as explicit null.</summary>
    public static Dictionary<string, JsonElement> FieldsOf(Ticket ticket)
    {
        // Serializing the whole ticket and then picking fields keeps the record's names tied to
        // the JSON names of Ticket's properties.
        var value = JsonSerializer.SerializeToElement(ticket, Json);
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var f in Fields)
            result[f] = value.TryGetProperty(f, out var v) ? v.Clone() : JsonSerializer.SerializeToElement((string?)null);
        return result;
    }

    /// <summary>Every field of a comment's record.</summary>
    public static Dictionary<string, JsonElement> FieldsOf(TicketComment comment) => new(StringComparer.Ordinal)
    {
        [Family] = JsonSerializer.SerializeToElement((comment.Ticket).ToString()),
        ["created"] = JsonSerializer.SerializeToElement(comment.Created),
        ["author"] = JsonSerializer.SerializeToElement(comment.Author),
        ["text"] = JsonSerializer.SerializeToElement(comment.Text),
        ["sourceId"] = JsonSerializer.SerializeToElement(comment.SourceId),
    };

    /// <summary>
    /// The schema's tickets and comments, in the order the screen wants: tickets by pipeline
    /// position then newest first, each comment thread oldest first.
    /// </summary>
    public static async Task<StoredTickets> TicketsAsync(this TrailDb db, CancellationToken cancel = default)
    {
        // Both families are read in one query and split in memory, so a comment is kept even when
        // its ticket fails to parse.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Family == Family || r.Family == CommentFamily)
            .ToListAsync(cancel);
        var lists = await db.BusinessListsAsync(cancel);
        var stages = lists.TicketStages;
        // With no stages configured, unknown stages fall back to "Ongoing".
        var start = stages.Entries.FirstOrDefault()?.Value ?? "Ongoing";

        var tickets = new List<StoredTicket>();
        var comments = new Dictionary<Guid, List<(Guid, TicketComment)>>();
        foreach (var r in rows)
        {
            try
            {
                if (r.Family == Family)
                {
                    // A record whose JSON is the literal null deserializes to null and is skipped.
                    if (JsonSerializer.Deserialize<Ticket>(r.Json, Json) is { } ticket)
                        // A stage somebody renamed or deleted reads as the first one; the stored value is not rewritten.
                        tickets.Add(new(r.Uid, ticket with { Stage = stages.Read(ticket.Stage) ?? start }));
                }
                else if (Comment(r.Json) is { } comment)
                {
                    // Threads are keyed by the uid in the comment, whether or not a ticket with
                    // that uid was read.
                    if (!comments.TryGetValue(comment.Ticket, out var thread))
                        comments[comment.Ticket] = thread = [];
                    thread.Add((r.Uid, comment));
                }
            }
            catch (JsonException) { /* Won't parse. Skip it rather than abort the screen. */ }
        }

        var ordered = new List<StoredTicket>();
        // Created is compared ordinally as text, so newest first holds only while the stored
        // timestamps sort as strings do.
        ordered.AddRange(tickets
            .OrderBy(t => stages.Order(t.Ticket.Stage))
            .ThenByDescending(t => t.Ticket.Created, StringComparer.Ordinal));
        return new StoredTickets(
            ordered,
            comments.ToDictionary(
                c => c.Key,
                c => (IReadOnlyList<(Guid, TicketComment)>)[.. c.Value.OrderBy(x => x.Item2.Created, StringComparer.Ordinal)]),
            lists);
    }

    /// <summary>
    /// Reads fields by hand and returns null when the ticket field is missing, not a string, or not
    /// a Guid, so such a comment is dropped.
    /// </summary>
    private static TicketComment? Comment(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        string? text(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // A missing created or text reads as empty, but a missing author or sourceId stays null.
        return Guid.TryParse(text(Family), out var ticket)
            ? new TicketComment { Ticket = ticket, Created = text("created") ?? "", Author = text("author"), Text = text("text") ?? "", SourceId = text("sourceId") }
            : null;
    }
}
