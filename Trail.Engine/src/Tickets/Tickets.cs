namespace Trail.Engine.Tickets;

using Trail.Engine.Text;

/// <summary>
/// A ticket is not a document, this is why it is not an entity: an agenda can carry one, and the instance model that
/// marks up an item's parts has no way of carrying it as frontmatter.
/// </summary>
public sealed record Ticket
{
    public required string Title { get; init; }
    public string? Number { get; init; }
    /// <summary>
    /// Every ticket starts out at "Ongoing" unless a stage is given; the other fields stay null
    /// when absent, so null means unset rather than empty.
    /// </summary>
    public string Stage { get; init; } = "Ongoing";
    public string? Type { get; init; }
    public string? Prio { get; init; }
    public string? Owner { get; init; }
    public string? Country { get; init; }
    public string? Deadline { get; init; }
    public string? Created { get; init; }
    public string? Done { get; init; }
    public string? Closed { get; init; }
    public string? Detected { get; init; }
    public string? Defect { get; init; }
    public string? Target { get; init; }
    public string? Escalated { get; init; }
    /// <summary>
    /// A plain flag, false unless set, unlike the text fields around it which can be missing.
    /// </summary>
    public bool Ir { get; init; }
    public string? Outcome { get; init; }
    public string? Impact { get; init; }
    public string? SourceId { get; init; }
}

/// <summary>
/// A comment hangs off a ticket as `#{.comment key="id"}`, the attributes being read the way a heading's are.
/// </summary>
public sealed record TicketComment
{
    /// <summary>
    /// The ticket is held by its Guid, not its title, so renaming a ticket leaves its comments
    /// attached.
    /// </summary>
    public required Guid Ticket { get; init; }
    public required string Created { get; init; }
    public string? Author { get; init; }
    /// <summary>
    /// Text defaults to empty rather than null, so a comment with no body still reads as a string.
    /// </summary>
    public string Text { get; init; } = "";
    public string? SourceId { get; init; }
}
