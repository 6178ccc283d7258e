namespace Trail.Engine.People;

/// <summary>
/// Known kinds of one <see cref="ContactDetail"/>.
/// </summary>
public static class DetailKinds
{
    /// <summary>
    /// These strings are the Kind values a ContactDetail carries.
    /// </summary>
    public const string Email = "email";
    public const string Phone = "phone";
    public const string Address = "address";
    public const string Url = "url";
    public const string Date = "date";

    /// <summary>
    /// Wrapped read-only so callers cannot add or replace kinds in the shared list.
    /// </summary>
    public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[] { Email, Phone, Address, Url, Date });
}

/// <summary>
/// One extra communication channel on a contact card (separate from primary
/// <see cref="Contact.Email"/>, <see cref="Contact.Phone"/>, etc.).
/// </summary>
public sealed record ContactDetail(string Kind, string Label, string Value);
