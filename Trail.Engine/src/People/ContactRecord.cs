using System.Text.Json;
using System.Text.Json.Serialization;

using Trail.Engine.Seed;

namespace Trail.Engine.People;

/// <summary>
/// One contact (person or company) as read from the contact families of a folder.
/// </summary>
public record Contact
{
    /// <summary>
    /// Sphere values that IsPrivate and IsBusiness look for; matching is exact and case-sensitive.
    /// </summary>
    public const string Private = "private";
    public const string Business = "business";

    /// <summary>Stable contact uid.</summary>
    [JsonIgnore] public Guid Uid { get; init; }

    /// <summary>Folder-relative path to the contact card.</summary>
    public string Path { get; init; } = "";

    /// <summary>Person or company, set by the family the record was read from.</summary>
    public ContactKind Kind { get; init; }

    /// <summary>Title of the contact.</summary>
    public required string Title { get; init; }

    /// <summary>Free-text notes.</summary>
    public string Description { get; init; }

    /// <summary>
    /// Collections default to empty, so a record missing these in JSON still enumerates without
    /// null checks.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>Role tags (e.g. customer, supplier, employee).</summary>
    public IReadOnlyList<string> Roles { get; init; } = [];

    /// <summary>Contact spheres (e.g. private, business).</summary>
    public IReadOnlyList<string> Spheres { get; init; } = [];

    /// <summary>True when spheres contains <c>private</c>.</summary>
    public bool IsPrivate => Spheres.Contains(Private);

    /// <summary>True when spheres contains <c>business</c>.</summary>
    public bool IsBusiness => Spheres.Contains(Business);

    /// <summary>Postal address.</summary>
    public string Address { get; init; }

    /// <summary>Website / URL.</summary>
    public string Website { get; init; }

    /// <summary>Email.</summary>
    public string Email { get; init; }

    /// <summary>Phone, landline etc.</summary>
    public string Phone { get; init; }

    /// <summary>Cell / mobile phone.</summary>
    public string Mobile { get; init; }

    /// <summary>Linked account.</summary>
    [JsonIgnore] public int? Account { get; init; }

    /// <summary>
    /// JsonIgnore members are never filled by Read's deserialisation, so on a contact from From
    /// they keep their defaults.
    /// </summary>
    [JsonIgnore] public string Category { get; init; }

    /// <summary>Given name.</summary>
    [JsonIgnore] public string? GivenName { get; init; }

    /// <summary>Family name.</summary>
    [JsonIgnore] public string? FamilyName { get; init; }

    /// <summary>Job title at the company.</summary>
    [JsonIgnore] public string? JobTitle { get; init; }

    /// <summary>Company the contact belongs to.</summary>
    [JsonIgnore] public Guid? Company { get; init; }

    /// <summary>Birthday: yyyy-MM-dd, or --MM-dd when the year is unknown.</summary>
    [JsonIgnore] public string? Birthday { get; init; }

    /// <summary>Extra email / phone / address lines.</summary>
    [JsonIgnore] public IReadOnlyList<ContactDetail> Details { get; init; } = [];

    /// <summary>Lists the contact belongs to.</summary>
    [JsonIgnore] public IReadOnlyList<Guid> Lists { get; init; } = [];

    /// <summary>Profile picture — folder-relative file.</summary>
    [JsonIgnore] public string? Photo { get; init; }

    /// <summary>Order discount for the contact.</summary>
    [JsonIgnore] public decimal? OrderDiscount { get; init; }

    /// <summary>The contact's shown name — first name then family name, in that order.</summary>
    public static string ShownName(string? given, string? family) =>
        string.Join(" ", new[] { given, family }.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim()));

    /// <summary>
    /// Every contact under a root. Persons and companies share the shape; the family
    /// they are read from decides the <see cref="Kind"/>.
    /// </summary>
    public static IReadOnlyList<Contact> From(SeedFolder folder)
    {
        // Persons are added before companies, so the list keeps that grouping in folder order.
        var contacts = new List<Contact>();
        contacts.AddRange(Read(folder, "person", ContactKind.Person));
        contacts.AddRange(Read(folder, "company", ContactKind.Company));
        return contacts.AsReadOnly();
    }

    /// <summary>
    /// Path and Kind are overwritten after deserialisation, so values for them inside the record
    /// are discarded; a record that deserialises to null stops the whole read with a SeedException
    /// naming the entry path.
    /// </summary>
    private static IEnumerable<Contact> Read(SeedFolder folder, string family, ContactKind kind) =>
        folder.Family("apertrail", family)
            .Select(entry => (JsonSerializer.Deserialize<Contact>(entry.Record, SeedFolder.Json)
                              ?? throw new SeedException($"{entry.Path}: {family} record is empty."))
                with { Path = entry.Path, Kind = kind });
}

/// <summary>
/// One field on which an imported contact differs from the local one.
/// </summary>
public sealed record ImportConflict(string Field, string Ours, string Theirs);
