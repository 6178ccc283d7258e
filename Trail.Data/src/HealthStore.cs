using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// The health notes: people, readings, medications, doses and visits.
///
/// <para>Health owns no tables, exactly as Food owns none: every one of
/// these is a note in a family of its own, so they sync like the rest and
/// appear in the trail and in search. An adapter writes a reading by
/// recording a <c>healthReading</c> note; the origin travels with it in the
/// <c>source</c> field, so one column distinguishes a value made by hand
/// from one taken off an instrument.</para>
/// </summary>
public static class HealthStore
{
    /// <summary>The origin a hand entry carries. An adapter names itself.</summary>
    public const string Source = "app";

    /// <summary>The family profile notes are recorded under.</summary>
    public const string PersonFamily = "healthPerson";

    /// <summary>A reading's family.</summary>
    public const string ReadingFamily = "healthReading";

    /// <summary>A medication's family.</summary>
    public const string MedicationFamily = "healthMedication";

    /// <summary>A dose's family: <c>medication</c>, <c>due</c>, <c>at</c>,
    /// <c>status</c>. Named here because <see cref="HealthStore.DoseId"/> derives from it.</summary>
    public const string DoseFamily = "healthDose";

    /// <summary>A visit's family.</summary>
    public const string VisitFamily = "healthVisit";

    /// <summary>
    /// The id a dose note lives under: the medication
    /// and its slot, so working one slot twice is an update and never a
    /// second note. One place derives it, because the editor that works a
    /// slot and the screen that reschedules it must say the same id.
    /// </summary>
    public static Guid DoseId(Guid medication, string due)
        => Mapping.RecordUid(DoseFamily, $"{medication:N}|{due}");

    /// <summary>The id an Apple Health sample lands under, so importing the
    /// same sample twice is an update and never a duplicate.</summary>
    /// <remarks>
    /// The UUID is uppercased before it derives, so the same sample written
    /// in lowercase or in capitals lands under one id.
    /// </remarks>
    public static Guid AppleReadingId(string sampleUuid)
        => Mapping.RecordUid(ReadingFamily, "apple:" + sampleUuid.ToUpperInvariant());

    /// <summary>
    /// The id an OMRON reading lands under: the device's timestamp and the
    /// two values. OMRON exports no unique
    /// id at all, so these fields are the whole identity it offers: a
    /// reading taken twice from the device really is the same reading.
    /// </summary>
    public static Guid OmronReadingId(string key)
        => Mapping.RecordUid(ReadingFamily, "omron:" + key);

    /// <summary>The id a mySugr reading lands under: the timestamp and the
    /// glucose value, with the same
    /// guarantee as OMRON's: a reading exported twice is the same reading.</summary>
    public static Guid MySugrReadingId(string key)
        => Mapping.RecordUid(ReadingFamily, "mysugr:" + key);

    /// <summary>
    /// The one read every health surface makes: a family's notes, decoded
    /// into strings. The reader takes the fields the view asked for and
    /// returns them by name, and a field the frontmatter does not carry as
    /// a string is written as empty.
    /// </summary>
    /// <remarks>
    /// Two steps: the query stops at materialised rows, so decoding never
    /// composes into SQL. A malformed frontmatter is skipped, not surfaced.
    /// </remarks>
    public static async Task<IReadOnlyList<SealedRecord>> ReadAsync(
        TrailDb db, string family, IReadOnlyList<string> fields, CancellationToken cancel = default)
    {
        // ToListAsync materialises the rows first, so the JSON decoding below runs in memory and
        // never becomes part of the SQL query.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Family == family)
            .Select(r => new { r.Uid, r.Json })
            .ToListAsync(cancel);
        var records = new List<SealedRecord>();
        foreach (var row in rows)
        {
            try
            {
                // A row whose JSON fails to parse is dropped from the result, so the list can be
                // shorter than the family's row count.
                using var document = JsonDocument.Parse(row.Json);
                // A root that is not an object makes TryGetProperty throw
                // InvalidOperationException, which the JsonException catch does not handle.
                var frontmatter = document.RootElement;
                // Every requested field gets a key, so a view can index any of its fields without
                // checking for presence first.
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var field in fields)
                {
                    // Numbers, booleans and nulls read as empty too; only JSON strings carry
                    // through.
                    values[field] = frontmatter.TryGetProperty(field, out var value)
                                    && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
                }
                // The field set of each record is exactly the fields argument, in whatever order
                // the caller asked for them.
                records.Add(new SealedRecord(row.Uid, values));
            }
            catch (JsonException)
            {
                // Skip the row rather than fail the screen.
            }
        }
        return records;
    }

    /// <summary>Hand-entry capacity for a person's profile.</summary>
    public static readonly string[] PersonFields =
        ["name", "height", "born", "targetSystolic", "targetDiastolic"];

    /// <summary>Hand-entry capacity for a reading: every column the two
    /// adapters use. One shape for both kinds,
    /// so the editor does not branch on whether a field applies: a pressure
    /// has no weight, a weight has no systolic.</summary>
    public static readonly string[] ReadingFields =
    [
        "person", "at", "systolic", "diastolic", "pulse", "irregular", "afib",
        "weight", "bodyFat", "skeletalMuscle", "visceralFat", "restingMetabolism", "bmi", "bodyAge", "glucose",
        "glucoseWhen", "arm", "position", "note", "source", "sourceName",
    ];

    /// <summary>Hand-entry capacity for a medication.</summary>
    public static readonly string[] MedicationFields =
        ["person", "name", "strength", "dose", "times", "days", "from", "until", "asNeeded", "purpose", "prescribedBy", "note", "remind"];

    /// <summary>Hand-entry capacity for a dose: the medication, its
    /// slot, when it was taken and its status.</summary>
    public static readonly string[] DoseFields = ["medication", "due", "at", "status"];

    /// <summary>Hand-entry capacity for a visit.</summary>
    public static readonly string[] VisitFields = ["person", "day", "doctor", "questions", "note"];

    /// <summary>Records captured before profiles existed carry no person:
    /// the desk holds one profile and a pre-profile reading is that
    /// profile's.</summary>
    public static readonly Guid FirstPerson = Mapping.RecordUid(PersonFamily, "first");
}
