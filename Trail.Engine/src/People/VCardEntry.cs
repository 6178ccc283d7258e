namespace Trail.Engine.People;

/// One contact card as read from a vCard: its kind, names, organization,
/// job title, birthday, details, note, categories and photo.
public sealed record VCardEntry
{
    public ContactKind Kind { get; init; }
    /// <summary>
    /// Backing fields give Title, Details and Categories empty defaults instead of null when a card
    /// leaves them unset.
    /// </summary>
    private string _title = "";
    public string Title { get => _title; init => _title = value; }
    public string? GivenName { get; init; }
    public string? FamilyName { get; init; }
    public string? Organization { get; init; }
    public string? JobTitle { get; init; }
    public string? Birthday { get; init; }
    /// <summary>
    /// The shared empty array means an entry without details never returns null for Details.
    /// </summary>
    private IReadOnlyList<ContactDetail> _details = Array.Empty<ContactDetail>();
    public IReadOnlyList<ContactDetail> Details { get => _details; init => _details = value; }
    public string? Note { get; init; }
    private IReadOnlyList<string> _categories = Array.Empty<string>();
    public IReadOnlyList<string> Categories { get => _categories; init => _categories = value; }
    public string? Photo { get; init; }
}
