using System.Text.Json;
using Trail.Data;
using Trail.Engine.Health;
using Trail.Sync;

namespace TrailApp.Services;

/// <summary>
/// The shell's access to Gesundheit. It reads, saves and removes its records; parsing a stored
/// record lives once here, so every reader agrees about what a saved value is.
/// </summary>
public static class HealthData
{
    /// <summary>All five parts of the logbook, each record opened with this device's keys.</summary>
    public static async Task<Opened> ReadAsync(Workspace space)
    {
        var storage = space.OpenDb();
        IReadOnlyList<SealedRecord> people, readings, medications, doses, visits;
        try
        {
            people = await HealthStore.ReadAsync(storage, "healthPerson", HealthStore.PersonFields);
            readings = await HealthStore.ReadAsync(storage, "healthReading", HealthStore.ReadingFields);
            medications = await HealthStore.ReadAsync(storage, "healthMedication", HealthStore.MedicationFields);
            doses = await HealthStore.ReadAsync(storage, "healthDose", HealthStore.DoseFields);
            visits = await HealthStore.ReadAsync(storage, "healthVisit", HealthStore.VisitFields);
        }
        finally
        {
            // The database is closed before any record is opened; decryption and parsing work only
            // on the records already read.
            if (storage is not null) await storage.DisposeAsync();
        }

        var keys = space.Device.SpaceKeys;
        var unreadable = 0;
        // A record whose required field does not open is counted once as unreadable and dropped;
        // the other fields of an opened record fall back to an empty string when they do not open.
        Func<string, string>? Field(SealedRecord record, string required)
        {
            // The required field is read by indexer, so a record without that key throws rather
            // than being counted.
            if (SafeSeal.Open(keys, record.Uid, required, record.Values[required]) is null)
            {
                unreadable++; return null;
            }
            // The returned reader opens each field again on every call, so a parser that asks for
            // a name twice opens it twice.
            return name => SafeSeal.Open(keys, record.Uid, name, record.Values[name]) ?? "";
        }

        var peopleOut = new List<HealthPerson>();
        foreach (var record in people)
            if (Field(record, "name") is { } field) peopleOut.Add(PersonOf(record.Uid, field));
        var readingsOut = new List<Reading>();
        foreach (var record in readings)
            if (Field(record, "at") is { } field) readingsOut.Add(ReadingOf(record.Uid, field));
        var medicationsOut = new List<Medication>();
        foreach (var record in medications)
            if (Field(record, "name") is { } field) medicationsOut.Add(MedicationOf(record.Uid, field));
        var dosesOut = new List<Dose>();
        foreach (var record in doses)
            if (Field(record, "medication") is { } field) dosesOut.Add(DoseOf(record.Uid, field));
        var visitsOut = new List<Visit>();
        foreach (var record in visits)
            if (Field(record, "day") is { } field) visitsOut.Add(VisitOf(record.Uid, field));

        // Reads and recoveries share one sorting step, so both return the same order.
        return Sorted(peopleOut, readingsOut, medicationsOut, dosesOut, visitsOut, unreadable);
    }

    /// <summary>The five parts in the order nobody should have to work for: newest reading first,
    /// medicines by name, visits newest day first.</summary>
    static Opened Sorted(List<HealthPerson> people, List<Reading> readings,
        List<Medication> medications, List<Dose> doses, List<Visit> visits, int unreadable)
    {
        // The order of readings with the same moment is kept as read, since OrderByDescending is
        // stable.
        List<Reading> sortedReadings = [.. readings.OrderByDescending(r => r.Moment)];

        List<Medication> sortedMedications = [.. medications
            .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(m => m.From, StringComparer.Ordinal)];

        // Days are compared ordinally, which puts the newest first only while they are stored in a
        // form that sorts as text.
        List<Visit> sortedVisits = [.. visits.OrderByDescending(v => v.Day, StringComparer.Ordinal)];

        // People and doses are passed through in the order they were read.
        return new Opened(
            people,
            new EqualArray<Reading>(sortedReadings),
            new EqualArray<Medication>(sortedMedications),
            doses,
            new EqualArray<Visit>(sortedVisits),
            unreadable);
    }

    // -------- reading records of this household ------------------------------------

    /// <summary>What one stored visit is. A person that does not parse falls back to the
    /// household's first person.</summary>
    public static Visit VisitOf(Guid id, Func<string, string> field) => new(id,
        Guid.TryParse(field("person"), out var person) ? person : HealthStore.FirstPerson,
        field("day"), field("doctor"), field("questions"), field("note"));

    /// <summary>Every field a visit carries.</summary>
    public static Dictionary<string, string> Fields(Visit v) => new(StringComparer.Ordinal)
    {
        ["person"] = v.Person.ToString("D"),
        ["day"] = v.Day,
        ["doctor"] = v.Doctor,
        ["questions"] = v.Questions,
        ["note"] = v.Note
    };

    /// <summary>Saves a visit, sealing only the fields that changed.</summary>
    public static Task SaveVisitAsync(Workspace space, Visit visit, Visit? before) =>
        WriteAsync(space, "healthVisit", visit.Id, Sealed(space, visit.Id, Fields(visit), before is null ? null : Fields(before), "day"));

    /// <summary>Removes a visit from this device's view of the history.</summary>
    public static async Task DeleteVisitAsync(Workspace space, Guid id)
    {
        var storage = space.OpenDb();
        try
        {
            var writer = space.WriterFor(storage)
                ?? throw new HouseholdException(HouseholdError.ReadOnly,
                    "This device may not write in Gesundheit.");
            // The writer is taken after the database is opened, and that database is closed even
            // when the writer is missing.
            await writer.DeleteAsync("healthVisit", id);
        }
        finally
        {
            if (storage is not null) await storage.DisposeAsync();
        }
    }

    /// <summary>Removes a medication from this device's view.</summary>
    public static async Task DeleteMedicationAsync(Workspace space, Guid id)
    {
        var storage = space.OpenDb();
        try
        {
            var writer = space.WriterFor(storage)
                ?? throw new HouseholdException(HouseholdError.ReadOnly,
                    "This device may not write in Gesundheit.");
            await writer.DeleteAsync("healthMedication", id);
        }
        finally
        {
            if (storage is not null) await storage.DisposeAsync();
        }
    }

    /// <summary>Removes a reading from this device's view of the history.</summary>
    /// <param name="id">Which reading.</param>
    public static async Task DeleteReadingAsync(Workspace space, Guid id)
    {
        var storage = space.OpenDb();
        try
        {
            var writer = space.WriterFor(storage)
                ?? throw new HouseholdException(HouseholdError.ReadOnly,
                    "This device may not write in Gesundheit.");
            await writer.DeleteAsync("healthReading", id);
        }
        finally
        {
            if (storage is not null) await storage.DisposeAsync();
        }
    }

    /// <summary>What one stored medication is; empty days mean daily, and reminders are on
    /// unless switched off.</summary>
    /// <param name="id">The record's own id, never invented.</param>
    /// <param name="field">One open field by name.</param>
    public static Medication MedicationOf(Guid id, Func<string, string> field) => new(
        id,
        Guid.TryParse(field("person"), out var person) ? person : HealthStore.FirstPerson,
        field("name"),
        field("times").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        field("strength"),
        field("dose"),
        field("days") is { Length: > 0 } days ? days : "daily",
        field("from"),
        field("until"),
        field("asNeeded") == "true",
        field("purpose"),
        field("prescribedBy"),
        field("note"),
        field("remind") != "false");

    /// <summary>What one stored taken-dose (or skip) is.</summary>
    /// <param name="id">The record's own id, never invented.</param>
    /// <param name="field">One open field by name.</param>
    public static Dose DoseOf(Guid id, Func<string, string> field) => new(id,
        Guid.TryParse(field("medication"), out var medication) ? medication : Guid.Empty,
        field("due"), field("at"), field("status"));

    /// <summary>Every field a medication carries, times joined by commas.</summary>
    public static Dictionary<string, string> Fields(Medication m) => new(StringComparer.Ordinal)
    {
        ["person"] = m.Person.ToString("D"),
        ["name"] = m.Name,
        ["strength"] = m.Strength,
        ["dose"] = m.Dose,
        ["times"] = string.Join(',', m.Times),
        ["days"] = m.Days,
        ["from"] = m.From,
        ["until"] = m.Until,
        ["asNeeded"] = m.AsNeeded ? "true" : "",
        ["purpose"] = m.Purpose,
        ["prescribedBy"] = m.PrescribedBy,
        ["note"] = m.Note,
        ["remind"] = m.Remind ? "true" : "false"
    };

    /// <summary>Every field a taken-dose or skip carries.</summary>
    public static Dictionary<string, string> Fields(Dose d) => new(StringComparer.Ordinal)
    {
        ["medication"] = d.Medication.ToString("D"),
        ["due"] = d.Due,
        ["at"] = d.At,
        ["status"] = d.Status
    };

    /// <summary>What one stored body profile is. Targets that do not parse fall back to
    /// 135/85, so a damaged record can never crash this one.</summary>
    public static HealthPerson PersonOf(Guid id, Func<string, string> field) => new(
        id,
        field("name"),
        Readings.Read(field("height")),
        int.TryParse(field("born"), out var born) ? born : null,
        int.TryParse(field("targetSystolic"), out var targetSystolic) ? targetSystolic : 135,
        int.TryParse(field("targetDiastolic"), out var targetDiastolic) ? targetDiastolic : 85);

    /// <summary>What one stored reading is: the mmHg pair and the body-composition numbers
    /// are read through the unit layer.</summary>
    public static Reading ReadingOf(Guid id, Func<string, string> field) => new(
        id,
        Guid.TryParse(field("person"), out var person) ? person : HealthStore.FirstPerson,
        field("at"),
        Readings.Read(field("systolic")),
        Readings.Read(field("diastolic")),
        Readings.Read(field("pulse")),
        field("irregular") == "true",
        field("afib") == "true",
        Readings.Read(field("weight")),
        Readings.Read(field("bodyFat")),
        Readings.Read(field("skeletalMuscle")),
        Readings.Read(field("visceralFat")),
        Readings.Read(field("restingMetabolism")),
        Readings.Read(field("bmi")),
        Readings.Read(field("bodyAge")),
        Readings.Read(field("glucose")),
        field("glucoseWhen"),
        field("arm"),
        field("position"),
        field("note"),
        field("source") is { Length: > 0 } source ? source : "manual",
        field("sourceName"));

    /// <summary>Every field a profile carries.</summary>
    public static Dictionary<string, string> Fields(HealthPerson p) => new(StringComparer.Ordinal)
    {
        ["name"] = p.Name,
        ["height"] = Readings.Write(p.Height),
        ["born"] = p.Born?.ToString(Readings.Invariant) ?? "",
        ["targetSystolic"] = p.TargetSystolic.ToString(Readings.Invariant),
        ["targetDiastolic"] = p.TargetDiastolic.ToString(Readings.Invariant)
    };

    /// <summary>Every field a reading carries.</summary>
    public static Dictionary<string, string> Fields(Reading r) => new(StringComparer.Ordinal)
    {
        ["person"] = r.Person.ToString("D"),
        ["at"] = r.At,
        ["systolic"] = Readings.Write(r.Systolic),
        ["diastolic"] = Readings.Write(r.Diastolic),
        ["pulse"] = Readings.Write(r.Pulse),
        ["irregular"] = r.Irregular ? "true" : "",
        ["afib"] = r.Afib ? "true" : "",
        ["weight"] = Readings.Write(r.Weight),
        ["bodyFat"] = Readings.Write(r.BodyFat),
        ["skeletalMuscle"] = Readings.Write(r.SkeletalMuscle),
        ["visceralFat"] = Readings.Write(r.VisceralFat),
        ["restingMetabolism"] = Readings.Write(r.RestingMetabolism),
        ["bmi"] = Readings.Write(r.Bmi),
        ["bodyAge"] = Readings.Write(r.BodyAge),
        ["glucose"] = Readings.Write(r.Glucose),
        ["glucoseWhen"] = r.GlucoseWhen,
        ["arm"] = r.Arm,
        ["position"] = r.Position,
        ["note"] = r.Note,
        ["source"] = r.Source,
        ["sourceName"] = r.SourceName
    };

    // -------- sealing ---------------------------------------------------------------

    /// <summary>
    /// The values to put, each sealed on its own under the current key. For an existing record
    /// these are the fields whose value changed; for a new one, the field it is made to carry and
    /// every field that is not empty.
    /// </summary>
    /// <param name="space">The space whose current key seals the values.</param>
    /// <param name="id">The record the sealed values belong to.</param>
    /// <param name="now">The form's values now.</param>
    /// <param name="before">The values it was opened with; null when this is a record being made.</param>
    /// <param name="creates">The one field a brand-new record is made to carry.</param>
    public static Dictionary<string, JsonElement> Sealed(Workspace space, Guid id,
        IReadOnlyDictionary<string, string> now, IReadOnlyDictionary<string, string>? before, string creates)
    {
        // The version is sealed with every field, so all values of one save share the key that was
        // current when the save began.
        var (version, key) = SealedSpace.CurrentKey(space);
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var (field, value) in now)
        {
            // A new record skips empty fields except the one it is made to carry, so that field is
            // always written; an existing record writes only fields whose value differs from
            // before, a missing old field counting as empty.
            if (before is null ? field != creates && value.Length == 0 : value == before.GetValueOrDefault(field, "")) continue;
            // Each field is sealed on its own with the record id and field name, so one field can
            // be rewritten without touching the others.
            values[field] = SealedSpace.SealField(version, key, id, field, value);
        }
        return values;
    }

    /// <summary>Writes sealed values through the one write path, doing nothing when there are none.</summary>
    async static Task WriteAsync(Workspace space, string entity, Guid id, Dictionary<string, JsonElement> fields)
    {
        // A save that changed nothing opens no database and needs no writer, so it cannot fail as
        // read-only.
        if (fields.Count == 0) return;
        var storage = space.OpenDb();
        try
        {
            // A device without a writer throws before anything is written.
            var writer = space.WriterFor(storage)
                ?? throw new HouseholdException(HouseholdError.ReadOnly,
                    "This device may not write in Gesundheit.");
            await writer.EditAsync(entity, id, fields);
        }
        finally
        {
            if (storage is not null) await storage.DisposeAsync();
        }
    }

    /// <summary>Saves a body profile, sealing only the fields that changed.</summary>
    public static Task SavePersonAsync(Workspace space, HealthPerson person, HealthPerson? before) =>
        WriteAsync(space, "healthPerson", person.Id, Sealed(space, person.Id, Fields(person), before is null ? null : Fields(before), "name"));

    /// <summary>Saves a reading, sealing only the fields that changed.</summary>
    public static Task SaveReadingAsync(Workspace space, Reading reading, Reading? before) =>
        WriteAsync(space, "healthReading", reading.Id, Sealed(space, reading.Id, Fields(reading), before is null ? null : Fields(before), "at"));

    /// <summary>Saves a medication, sealing only the fields that changed.</summary>
    public static Task SaveMedicationAsync(Workspace space, Medication medication, Medication? before) =>
        WriteAsync(space, "healthMedication", medication.Id, Sealed(space, medication.Id, Fields(medication), before is null ? null : Fields(before), "name"));

    /// <summary>Writes a taken-dose (or skip), sealing only what it carries.</summary>
    public static Task SaveDoseAsync(Workspace space, Dose dose, Dose? before) =>
        WriteAsync(space, "healthDose", dose.Id, Sealed(space, dose.Id, Fields(dose), before is null ? null : Fields(before), "medication"));

    /// <summary>
    /// Reads a household's whole recorded history of health from its folder of changes, by a
    /// recovery code. None when the folder holds no household or the code opens no keys.
    /// </summary>
    public static Opened? Recover(string oldFolder, string code)
    {
        var folder = new ChangeFolder(oldFolder);
        var oldHousehold = folder.ReadHousehold();
        // A folder without a household returns null, which is different from an empty Opened.
        if (oldHousehold is null) return null;
        var keys = RecoveryCode.Keys(oldHousehold.Encryption, code);
        // A code that opens no keys also returns null, so the caller cannot tell it from a missing
        // household.
        if (keys.Count == 0) return null;
        // Only the five health entities are read from the history.
        var history = SafeHistory.Read(folder, oldHousehold, keys,
            new HashSet<string>(StringComparer.Ordinal)
            {
                "healthPerson", "healthReading", "healthMedication", "healthDose", "healthVisit"
            });
        var people = new List<HealthPerson>();
        var readings = new List<Reading>();
        var medications = new List<Medication>();
        var doses = new List<Dose>();
        var visits = new List<Visit>();
        var unreadable = 0;
        foreach (var (entity, id, fields) in SafeHistory.Records(history, keys))
        {
            // A field missing from the recovered record reads as an empty string.
            string Field(string name) => fields.GetValueOrDefault(name, "");
            if (entity == "healthPerson" && Field("name").Length > 0) people.Add(PersonOf(id, Field));
            else if (entity == "healthReading" && Field("at").Length > 0) readings.Add(ReadingOf(id, Field));
            else if (entity == "healthMedication" && Field("name").Length > 0) medications.Add(MedicationOf(id, Field));
            else if (entity == "healthDose" && Field("medication").Length > 0) doses.Add(DoseOf(id, Field));
            else if (entity == "healthVisit" && Field("day").Length > 0) visits.Add(VisitOf(id, Field)); else unreadable++;
        }
        return Sorted(people, readings, medications, doses, visits, unreadable);
    }

    /// <summary>
    /// Writes a recovered history into this device's space through the shell's own write path,
    /// each record sealed as a new one under the current key.
    /// </summary>
    public static async Task WriteRecoveredAsync(Workspace space, Opened recovered)
    {
        var storage = space.OpenDb();
        try
        {
            // The writer is checked once before the loop, so a read-only device writes none of the
            // recovered records.
            var writer = space.WriterFor(storage)
                ?? throw new HouseholdException(HouseholdError.ReadOnly,
                    "This device may not write in Gesundheit.");
            // Each record keeps its recovered id and is sealed as new, so empty fields are left
            // out; a failure partway leaves the records written so far in place.
            foreach (var p in recovered.People)
                await writer.EditAsync("healthPerson", p.Id, Sealed(space, p.Id, Fields(p), null, "name"));
            foreach (var r in recovered.Readings)
                await writer.EditAsync("healthReading", r.Id, Sealed(space, r.Id, Fields(r), null, "at"));
            foreach (var m in recovered.Medications)
                await writer.EditAsync("healthMedication", m.Id, Sealed(space, m.Id, Fields(m), null, "name"));
            foreach (var d in recovered.Doses)
                await writer.EditAsync("healthDose", d.Id, Sealed(space, d.Id, Fields(d), null, "medication"));
            foreach (var v in recovered.Visits)
                await writer.EditAsync("healthVisit", v.Id, Sealed(space, v.Id, Fields(v), null, "day"));
        }
        finally
        {
            if (storage is not null) await storage.DisposeAsync();
        }
    }

    /// <summary>
    /// What a read or a recovery opened, and how many records it could not open.
    /// </summary>
    public sealed record Opened(IReadOnlyList<HealthPerson> People, IReadOnlyList<Reading> Readings,
        IReadOnlyList<Medication> Medications, IReadOnlyList<Dose> Doses, IReadOnlyList<Visit> Visits,
        int Unreadable)
    {
        /// <summary>What a space shows before it has read anything, or when reading failed.</summary>
        public static readonly Opened None = new([], [], [], [], [], 0);
    }
}
