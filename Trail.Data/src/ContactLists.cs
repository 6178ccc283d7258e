/*
 * Reads every stored contact list so the schedules block can look one up by title. Each row is
 * parsed as JSON. Its title and description are read as trimmed strings, and a list without a
 * non-blank title is left out. Rows whose JSON fails to parse are skipped, and the result is
 * sorted by title ignoring case.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>One titled list as the schedules block scans it for a contact list's title.</summary>
public sealed record ContactList(Guid Uid, string Title, string? Description);

/// <summary>
/// The contact lists in use, as the schedules block sees them. Kept apart from
/// <see cref="ContactWriter"/> — naming one is a document writer's end to end — because this side
/// only scans every stored list for the title a comma-separated name in a learner's contacts field
/// carries.
/// </summary>
public static class ContactLists
{
    /// <summary>The family a list is stored under.</summary>
    public const string Family = "contactList";

    /// <summary>Where they originate.</summary>
    public const string Source = "app";

    /// <summary>The fields a list holds beside its Ophiuchus <c>uid</c>: its title, which
    /// names it inline and keys the schedules block's scan for it, and an optional description.</summary>
    public static readonly IReadOnlyList<string> Fields = ["title", "description"];

    /// <summary>Every list naming someone's contacts, in title order with case ignored
    /// — so the order does not vary by server or catalog. A document
    /// no longer valid as a list, or one with no title to go by, is skipped rather than an error
    /// thrown, so a stored list outliving its shape cannot take the scan down as it takes one
    /// validated on the way in would.</summary>
    public static async Task<IReadOnlyList<ContactList>> ContactListsAsync(
        this TrailDb db, CancellationToken cancel = default)
    {
        // Only the uid and JSON columns are fetched, since nothing else of the row is used.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Family == Family)
            .Select(r => new { r.Uid, r.Json })
            .ToListAsync(cancel);

        var found = new List<ContactList>();
        foreach (var r in rows)
        {
            try
            {
                using var doc = JsonDocument.Parse(r.Json);
                var root = doc.RootElement;
                // The title is trimmed before the length test, so a title of "   " counts as
                // missing and the list is skipped. A blank description becomes null rather than
                // "".
                var title = Text("title");
                if (title is { Length: > 0 })
                    found.Add(new ContactList(r.Uid, title, Text("description") is { Length: > 0 } d
                        ? d
                        : null));

                // The strings a list's document holds under — kept beside the writer that names its
                // fields.
                string? Text(string name)
                {
                    // A non-string or absent property gives null instead of "", which lets the
                    // caller tell "no value" apart and test `Length` only on real strings.
                    return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString()?.Trim()
                        : null;
                }
            }
            catch (JsonException)
            {
                // Not valid as a list — skipped as the subset test skips it.
            }
        }

        var ordered = new List<ContactList>();
        // Titles that differ only in case compare equal. Because `OrderBy` is stable, ["beta",
        // "Alpha", "alpha"] sorts to "Alpha", "alpha", "beta", with the two equal titles keeping
        // the order the query returned them.
        ordered.AddRange(
            found.OrderBy(l => l.Title, StringComparer.InvariantCultureIgnoreCase));
        return ordered;
    }
}
