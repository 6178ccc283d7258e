using System.Text.Json;
using System.Text.Json.Serialization;
using Trail.Engine.Para;
using Trail.Engine.Text;

namespace Trail.Engine.Para;

/// <summary>A resource: interests, skills, and talents to maintain.</summary>
public sealed record ParaResource : ParaRecord<ParaResourceNote>;

// The lifecycle words a note's frontmatter carries. A word that is not one of
// them, current or legacy, reads as no status at all.
public static class ParaStatuses
{
    /// <summary>
    /// Keys are held case-folded and compared ordinally, so every lookup has to fold its input
    /// first or it will miss.
    /// </summary>
    static readonly Dictionary<string, ParaStatus> Words = new(StringComparer.Ordinal)
    {
        ["backlog"] = ParaStatus.Backlog,
        ["planned"] = ParaStatus.Planned,
        ["ongoing"] = ParaStatus.Ongoing,
        ["blocked"] = ParaStatus.Blocked,
        ["done"] = ParaStatus.Done,
        ["review"] = ParaStatus.Review,
        ["closed"] = ParaStatus.Closed,
        ["removed"] = ParaStatus.Removed,
    };

    // What an earlier generation called the statuses it renamed: paused for
    // blocked, completed and achieved for done, dropped for removed.
    // Case-folded, like the words above.
    static readonly Dictionary<string, ParaStatus> Legacy = new(StringComparer.Ordinal)
    {
        ["paused"] = ParaStatus.Blocked,
        ["completed"] = ParaStatus.Done,
        ["achieved"] = ParaStatus.Done,
        ["dropped"] = ParaStatus.Removed,
    };

    /// <summary>
    /// Current words take precedence over legacy ones, and anything else, including empty text,
    /// comes back as null rather than an error.
    /// </summary>
    public static ParaStatus? Read(string? value)
    {
        if (value is null) return null;
        // Case-folded on read, so a hand-written "Done" reads the same as "done".
        var key = CaseFold.Fold(value);
        return Words.TryGetValue(key, out var status) ? status
            : Legacy.TryGetValue(key, out var legacy) ? legacy
            : null;
    }

    // The word written back to the frontmatter.
    public static string Word(this ParaStatus status) => status switch
    {
        ParaStatus.Backlog => "backlog",
        ParaStatus.Planned => "planned",
        ParaStatus.Ongoing => "ongoing",
        ParaStatus.Blocked => "blocked",
        ParaStatus.Done => "done",
        ParaStatus.Review => "review",
        ParaStatus.Closed => "closed",
        ParaStatus.Removed => "removed",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null),
    };

    // Two rules over one value: whether a status counts as finished, and
    // whether it counts as active.
    public static bool IsFinished(ParaStatus status) => status is ParaStatus.Closed or ParaStatus.Removed;

    public static bool IsActive(ParaStatus status) => status is ParaStatus.Planned or ParaStatus.Ongoing;

    /// <summary>
    /// Listed in lifecycle order, Backlog through Removed, for callers that need every status in
    /// sequence.
    /// </summary>
    public static IReadOnlyList<ParaStatus> All { get; } =
    [
        ParaStatus.Backlog, ParaStatus.Planned, ParaStatus.Ongoing, ParaStatus.Blocked,
        ParaStatus.Done, ParaStatus.Review, ParaStatus.Closed, ParaStatus.Removed,
    ];
}

// Status rides in a note's frontmatter as a word, but the engine keeps it on
// the enum, so the conversion lives at the edge and nothing downstream matches
// a string. HandleNull turns a frontmatter `status:` with nothing after it
// into the default status rather than an error; an unknown word does the same.
public sealed class ParaNoteStatusConverter : JsonConverter<ParaStatus>
{
    /// <summary>
    /// Returning true makes the serializer pass a JSON null to Read rather than handling it itself,
    /// so a bare `status:` reaches the Skip branch.
    /// </summary>
    public override bool HandleNull => true;

    public override ParaStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string that names no known word falls back to the enum's default value.
        if (reader.TokenType == JsonTokenType.String)
            return ParaStatuses.Read(reader.GetString()) ?? default;
        // Any non-string token, whether null, number or object, is skipped whole so the reader
        // stays aligned with the next property.
        reader.Skip();
        return ParaStatus.Backlog;
    }

    /// <summary>
    /// Word throws for a value outside the enum, so writing a cast integer fails instead of
    /// emitting an unknown word.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ParaStatus value, JsonSerializerOptions options)
        => writer.WriteStringValue(ParaStatuses.Word(value));
}
