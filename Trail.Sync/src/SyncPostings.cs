/*
 * Three ISyncEntity adapters turn field-by-field changes into database rows for postings, tasks
 * and plan entries. Each one finds a row by its Guid key and uses Creates to decide whether a
 * change's fields are enough to make a new row. CreateAsync builds and adds that row, and GetAsync
 * and SetAsync then read and write one named field at a time. Postings turn a month into a journal
 * path and add a journal row when no journal has that title; tasks and entries turn a day into a
 * note path through Plans.DayPathAsync. Rows are added to or removed from the context here, but
 * nothing here saves it.
 */
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// <summary>Postings, as the phone edits them — typed values, named fields, the journal's month.</summary>
internal sealed class PostingEntity : ISyncEntity
{
    /// <summary>
    /// The key SyncEntities.All stores this adapter under.
    /// </summary>
    public string Name => "posting";

    public IReadOnlyCollection<string> Fields => PostingFields.Names;

    public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
    {
        // Guid.Parse throws on a key that is not a Guid. The Local fallback finds a posting added
        // through this context but not yet saved, which the database query cannot see.
        var uid = Guid.Parse(key);
        return await db.Postings.FirstOrDefaultAsync(p => p.Uid == uid, cancel)
            ?? db.Postings.Local.FirstOrDefault(p => p.Uid == uid);
    }

    /// <summary>A new posting must name its journal or its date, so it has a month to land in.</summary>
    public bool Creates(IEnumerable<string> fields) => fields.Contains("journal") || fields.Contains("date");

    public async Task<object> CreateAsync(TrailDb db, string key,
        IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        // The journal value wins; otherwise the month is the first seven characters of the date,
        // so a yyyy-MM-dd date gives its yyyy-MM prefix. A null date or one shorter than seven
        // characters makes the range throw. The InvalidOperationException is reached only when
        // neither key is present.
        var month = values.TryGetValue("journal", out var v)
            ? PostingFields.Month(v)
            : values.TryGetValue("date", out var d)
                ? (d.GetString() ?? "")[..7]
                : throw new InvalidOperationException(
                    $"A change creates posting {key} without saying where it belongs.");
        // Date starts empty and is overwritten in the loop below when the change carries a date.
        var row = new PostingRow
        {
            Uid = Guid.Parse(key),
            JournalPath = await JournalPathAsync(db, month, cancel),
            Date = "",
        };
        // The row is tracked before its fields are set, so the Local lookup in FindAsync already
        // sees it.
        db.Postings.Add(row);
        foreach (var (field, value) in values)
        {
            // The journal value has already been turned into JournalPath above, so it is left out
            // here.
            if (field != "journal") PostingFields.Set(row, field, value);
        }
        return row;
    }

    public async Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
    {
        var p = (PostingRow)row;
        // Only the journal field needs a lookup: the row keeps a path, but the value that travels
        // is the journal's title. A missing journal reads as an empty string.
        var journal = field == "journal"
            ? (await db.Journals.FindAsync([p.JournalPath], cancel))?.Title ?? "" : "";
        return PostingFields.Get(p, journal, field);
    }

    public async Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
    {
        var p = (PostingRow)row;
        // A new journal value resolves its path again, which can add a journal row for a month
        // that has none.
        if (field == "journal")
            p.JournalPath = await JournalPathAsync(db, PostingFields.Month(value), cancel);
        else PostingFields.Set(p, field, value);
    }

    public void Remove(TrailDb db, object row) => db.Postings.Remove((PostingRow)row);

    /// <summary>The file a month's posting lands in — its journal, or a new one named for the
    /// month when there is none.</summary>
    private static async Task<string> JournalPathAsync(TrailDb db, string month, CancellationToken cancel)
    {
        // The Local fallback lets a second posting for a new month, made before saving, reuse the
        // journal row the first one added instead of adding another.
        var journal = await db.Journals.FirstOrDefaultAsync(j => j.Title == month, cancel)
                      ?? db.Journals.Local.FirstOrDefault(j => j.Title == month);
        if (journal is not null) return journal.Path;
        var existing = await db.Journals.Select(j => j.Path).ToListAsync(cancel);
        var row = new JournalRow { Path = Postings.JournalPathFor(month, existing), Title = month };
        db.Journals.Add(row);
        return row.Path;
    }
}

/// <summary>Tasks. A task says which note's checklist holds it and the day that brings it up —
/// where a task is new or sits in a day's list, the note follows the day it lands on.</summary>
internal sealed class TaskEntity : ISyncEntity
{
    public const string Entity = "task";

    public string Name => Entity;

    /// <summary>
    /// These are exactly the names GetAsync and SetAsync handle; any other name throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public IReadOnlyCollection<string> Fields { get; } =
        ["text", "status", "priority", "due", "scheduled", "done", "cancelled", "day", "note",
         "links", "recurrence", "time", "alert"];

    public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
    {
        var uid = Guid.Parse(key);
        // DbSet.FindAsync checks tracked rows before querying, so a task added but not yet saved
        // is found without a Local fallback.
        return await db.Tasks.FindAsync([uid], cancel);
    }

    /// <summary>A task is born with its words.</summary>
    public bool Creates(IEnumerable<string> fields) => fields.Contains("text");

    public async Task<object> CreateAsync(TrailDb db, string key,
        IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        // Str turns a JSON null into null, so a null day or note counts the same as one that was
        // not sent.
        var day = values.TryGetValue("day", out var d) ? SyncEntities.Str(d) : null;
        var note = values.TryGetValue("note", out var n) ? SyncEntities.Str(n) : null;
        // An explicit note wins, then the day's note path, then an empty path. Line -1 is the Line
        // < 0 test in the day case of SetAsync, which lets a new task follow its day's note.
        var row = new TaskRow
        {
            Uid = Guid.Parse(key),
            NotePath = note ?? (day is null ? "" : await Plans.DayPathAsync(db, day, cancel)),
            Line = -1,
            Raw = "",
            Status = "todo",
        };
        db.Tasks.Add(row);
        // Every value is applied again, including day and note. When both are sent, whichever is
        // applied later decides NotePath, following the dictionary's enumeration order.
        foreach (var (field, value) in values) await SetAsync(db, row, field, value, cancel);
        return row;
    }

    public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
    {
        var t = (TaskRow)row;
        // Links are stored as raw JSON text and parsed back; Clone gives an element that does not
        // depend on the parsed document.
        var value = field switch
        {
            "text" => SyncEntities.Json(t.Text),
            "status" => SyncEntities.Json(t.Status),
            "priority" => SyncEntities.Json(t.Priority),
            "due" => SyncEntities.Json(t.Due),
            "scheduled" => SyncEntities.Json(t.Scheduled),
            "done" => SyncEntities.Json(t.Done),
            "cancelled" => SyncEntities.Json(t.Cancelled),
            "day" => SyncEntities.Json(t.Day),
            "note" => SyncEntities.Json(t.NotePath),
            "links" => JsonDocument.Parse(t.LinksJson).RootElement.Clone(),
            "recurrence" => SyncEntities.Json(t.Recurrence),
            "time" => SyncEntities.Json(t.Time),
            "alert" => SyncEntities.Json(t.Alert),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a task field that syncs."),
        };
        return Task.FromResult(value);
    }

    public async Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
    {
        var task = (TaskRow)row;
        switch (field)
        {
            case "text": task.Text = SyncEntities.Text(value); break;
            case "status":
                // The word travels; the character the note keeps follows from it.
                task.Status = SyncEntities.Str(value) ?? "todo";
                task.StatusChar = task.Status switch { "done" => "x", "cancelled" => "-", "inProgress" => "/", _ => " " };
                break;
            case "priority": task.Priority = SyncEntities.Str(value); break;
            case "due": task.Due = SyncEntities.Str(value); break;
            case "scheduled": task.Scheduled = SyncEntities.Str(value); break;
            case "done": task.Done = SyncEntities.Str(value); break;
            case "cancelled": task.Cancelled = SyncEntities.Str(value); break;
            case "day":
                task.Day = SyncEntities.Str(value);
                // The note follows the day only for an unplaced task (Line < 0) or one that sits
                // in a day-level period's note. A task placed in another note keeps that note
                // while its Day changes, and a null day leaves NotePath as it is.
                if (task.Day is not null && (task.Line < 0 || await IsDayNoteAsync(db, task.NotePath, cancel)))
                    task.NotePath = await Plans.DayPathAsync(db, task.Day, cancel);
                break;
            case "note":
                // A null or empty note leaves NotePath unchanged.
                if (SyncEntities.Str(value) is { Length: > 0 } note) task.NotePath = note;
                break;
            // Anything but an array is stored as "[]", so GetAsync always parses valid array text.
            case "links": task.LinksJson = value.ValueKind == JsonValueKind.Array ? value.GetRawText() : "[]"; break;
            case "recurrence": task.Recurrence = SyncEntities.Str(value); break;
            case "time": task.Time = SyncEntities.Str(value); break;
            // Only a number that fits an Int32 is kept; for example 15 stays 15, while 1.5 or a
            // string clears the alert to null.
            case "alert": task.Alert = value is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var m) ? m : null; break;
            default: throw new ArgumentOutOfRangeException(nameof(field), field, "Not a task field that syncs.");
        }
    }

    public void Remove(TrailDb db, object row) => db.Tasks.Remove((TaskRow)row);

    /// <summary>A day list's note — its path names a period of the day level.</summary>
    private static async Task<bool> IsDayNoteAsync(TrailDb db, string path, CancellationToken cancel) =>
        (await db.Periods.FindAsync([path], cancel))?.Level == "day";
}

/// <summary>Plan entries — the meetings, appointments, birthdays, the evening and the night the
/// week and the calendars hold. Moving one to another day re-seats it there, below the others as
/// they stand.</summary>
internal sealed class EntryEntity : ISyncEntity
{
    public const string Entity = "entry";

    public string Name => Entity;

    /// <summary>
    /// These match the names both switches below handle; any other name throws.
    /// </summary>
    public IReadOnlyCollection<string> Fields { get; } =
        ["day", "kind", "attendance", "start", "end", "text", "context", "place", "persons",
         "notes", "source", "calendar", "alert"];

    public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
    {
        var uid = Guid.Parse(key);
        // The Local fallback finds an entry added through this context but not yet saved.
        return await db.PeriodEntries.FirstOrDefaultAsync(e => e.Uid == uid, cancel)
            ?? db.PeriodEntries.Local.FirstOrDefault(e => e.Uid == uid);
    }

    /// <summary>An entry is born with what it is and when — kind and day together.</summary>
    public bool Creates(IEnumerable<string> fields) => fields.Contains("day") && fields.Contains("kind");

    public async Task<object> CreateAsync(TrailDb db, string key,
        IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        // Creates requires kind, and the indexer throws KeyNotFoundException if it is missing.
        var kind = SyncEntities.Text(values["kind"]);
        // The empty PeriodPath guarantees the day case sees a change and gives the entry a
        // Position. Section is set here from kind first, because NextPositionAsync needs it
        // whichever field the loop applies first.
        var row = new PeriodEntryRow
        {
            Uid = Guid.Parse(key),
            PeriodPath = "",                // the day follows, the way a move does
            Section = Plans.SectionOf(kind),
            Kind = kind,
        };
        db.PeriodEntries.Add(row);
        foreach (var (field, value) in values) await SetAsync(db, row, field, value, cancel);
        return row;
    }

    public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
    {
        var e = (PeriodEntryRow)row;
        var value = field switch
        {
            "day" => SyncEntities.Json(e.Day),
            "kind" => SyncEntities.Json(e.Kind),
            "attendance" => SyncEntities.Json(e.Attendance),
            "start" => SyncEntities.Json(e.Start),
            "end" => SyncEntities.Json(e.End),
            "text" => SyncEntities.Json(e.Text),
            "context" => Linked(e.ContextTitle, e.ContextPath),
            "place" => Linked(e.PlaceTitle, e.PlacePath),
            "persons" => JsonDocument.Parse(e.PersonsJson).RootElement.Clone(),
            "notes" => SyncEntities.Json(e.Notes),
            "source" => SyncEntities.Json(e.Source),
            "calendar" => SyncEntities.Json(e.Calendar?.ToString()),
            "alert" => SyncEntities.Json(e.Alert),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not an entry field that syncs."),
        };
        return Task.FromResult(value);
    }

    public async Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
    {
        var entry = (PeriodEntryRow)row;
        switch (field)
        {
            case "day":
                // A null day becomes an empty string before it is resolved to a path.
                var day = SyncEntities.Text(value);
                var path = await Plans.DayPathAsync(db, day, cancel);
                // Only an actual move changes the position. Sending the same day again keeps the
                // entry where it is.
                if (entry.PeriodPath != path)
                {
                    // A move to another day re-seats the entry below the others there.
                    entry.PeriodPath = path;
                    // The position is counted within the entry's current Section; a later kind
                    // change updates Section but does not re-seat the entry.
                    entry.Position = await Plans.NextPositionAsync(db, path, entry.Section, cancel);
                }
                entry.Day = day;
                break;
            case "kind": entry.Kind = SyncEntities.Text(value); entry.Section = Plans.SectionOf(entry.Kind); break;
            case "attendance": entry.Attendance = SyncEntities.Text(value); break;
            case "start": entry.Start = SyncEntities.Text(value); break;
            case "end": entry.End = SyncEntities.Text(value); break;
            case "text": entry.Text = SyncEntities.Text(value); break;
            case "context": (entry.ContextTitle, entry.ContextPath) = Unlinked(value); break;
            case "place": (entry.PlaceTitle, entry.PlacePath) = Unlinked(value); break;
            case "persons": entry.PersonsJson = value.ValueKind == JsonValueKind.Array ? value.GetRawText() : "[]"; break;
            case "notes": entry.Notes = SyncEntities.Text(value); break;
            case "source": entry.Source = SyncEntities.Str(value); break;
            // A null value or a string that is not a Guid clears the calendar.
            case "calendar": entry.Calendar = Guid.TryParse(SyncEntities.Str(value), out var c) ? c : null; break;
            case "alert": entry.Alert = value is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var m) ? m : null; break;
            default: throw new ArgumentOutOfRangeException(nameof(field), field, "Not an entry field that syncs.");
        }
    }

    public void Remove(TrailDb db, object row) => db.PeriodEntries.Remove((PeriodEntryRow)row);

    /// <summary>
    /// A null title gives JSON null whatever the path is. For example, ("Home", "places/home")
    /// gives {"title":"Home","note":{"ref":"places/home"}}, and a title with no path gives a null
    /// note.
    /// </summary>
    private static JsonElement Linked(string? title, string? path) =>
        SyncEntities.Json(title is null ? null : new { title, note = path is null ? null : new { @ref = path } });

    /// <summary>
    /// This is the reverse of Linked. A value that is not an object clears both parts, and a note
    /// that is not an object or has no ref clears only the path.
    /// </summary>
    private static (string? Title, string? Path) Unlinked(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return (null, null);
        var title = value.TryGetProperty("title", out var t) ? t.GetString() : null;
        var path = value.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.Object &&
                   n.TryGetProperty("ref", out var r) ? r.GetString() : null;
        return (title, path);
    }
}
