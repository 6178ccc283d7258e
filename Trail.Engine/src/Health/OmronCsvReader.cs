using System.Globalization;
using Trail.Engine.Text;

namespace Trail.Engine.Health;

/// <summary>
/// Reads the CSV that OMRON Connect exports.
///
/// A file may carry several sections, each starting at its own header row:
///
///   • blood pressure and pulse (systolic, diastolic, pulse, TruRead, irregular-heartbeat, AFib)
///   • body composition (weight, body fat, skeletal muscle, visceral fat, resting metabolism, BMI)
///   • a detailed body-composition section keyed on the local measurement date
///
/// The file may start with a UTF-8 byte-order mark.
/// </summary>
public static class OmronCsv
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// A TruRead measurement arrives as several back-to-back readings followed by the headline
    /// "Average". Within this window an Average is joined to the TruRead readings that precede it.
    /// </summary>
    public static readonly TimeSpan TruReadWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How far outside the first and last instants of an export a held reading still counts as
    /// the same instant.
    /// </summary>
    public static readonly TimeSpan Together = TimeSpan.FromMinutes(5);

    /// <summary>What the rows are called when nobody has named the device.</summary>
    public const string Source = "omron";

    /// <summary>The device name given to readings whose row names none.</summary>
    const string DefaultDeviceName = "OMRON connect";

    // One reading of blood pressure, before TruRead intermediates are dropped.
    sealed record PressureRow(
        DateTime At, decimal Systolic, decimal Diastolic, decimal? Pulse, string Mode,
        bool Irregular, bool Afib, string Device);

    // A part of the file: the header row and the rows under it.
    sealed record Section(IReadOnlyList<string> Head, IReadOnlyList<IReadOnlyList<string>> Rows)
    {
        /// <summary>
        /// Header names are matched ignoring case and surrounding spaces; the first matching column
        /// wins.
        /// </summary>
        public int Column(string name) => Head.ToList()
            .FindIndex(h => string.Equals(h.Trim(), name, StringComparison.OrdinalIgnoreCase));

        public string Cell(IReadOnlyList<string> row, string name)
        {
            var i = Column(name);
            // A missing column or a row shorter than the header reads as an empty cell rather than
            // failing.
            return i < 0 || i >= row.Count ? "" : row[i].Trim();
        }
    }

    public static OmronExport Read(string text, Guid person)
    {
        List<List<string>> rows;
        // The byte-order mark is trimmed first so the first header cell reads exactly as "Date".
        try { rows = Csv.Rows(text.TrimStart('\uFEFF')); }
        catch (CsvException) { throw new OmronExportException("unbalanced quote"); }

        var sections = new List<Section>();
        List<IReadOnlyList<string>>? current = null;
        foreach (var row in rows)
        {
            var first = row.Count > 0 ? row[0].Trim() : "";
            // A new section starts at every header row; rows before the first header belong to no
            // section and are neither read nor counted as unread.
            if (first is "Date" or "Measurement date")
            {
                current = [];
                sections.Add(new Section(row, current));
            }
            else
                current?.Add(row);
        }

        // A part of the file is either blood pressure, body composition, or the detailed body
        // section; everything else is counted as unread.
        var bp = sections.FirstOrDefault(s => s.Column("Systolic (mmHg)") >= 0);
        // The blood-pressure section also begins with "Date", so the body section is told apart by
        // having "Date" in the first column together with a weight column.
        var body = sections.FirstOrDefault(s => s.Column("Date") == 0 && s.Column("Weight (kg)") >= 0);
        var detail = sections.FirstOrDefault(s => s.Column("Local measurement date") >= 0);
        if (bp is null && body is null && detail is null)
            throw new OmronExportException("no blood pressure or weight section");

        var readings = new List<OmronReading>();

        // Blood pressure, with every TruRead intermediate under the Average it produced dropped.
        var inAverage = bp is null ? 0 : ReadPressure(bp, person, readings);

        // Body composition, with both body sections joined on their instant.
        ReadBody(body, detail, person, readings);

        // Rows in sections that were not read are counted, not uploaded.
        var used = new HashSet<Section>(new[] { bp, body, detail }.OfType<Section>());
        // Only sections never picked count here, so a second blood-pressure or body section is
        // reported as unread rather than merged.
        var unread = sections.Where(s => !used.Contains(s)).Sum(s => s.Rows.Count);

        var sorted = new List<OmronReading>();
        // Local is written as yyyy-MM-ddTHH:mm, so an ordinal string sort is also a time sort;
        // blood-pressure and body readings end up interleaved by instant.
        sorted.AddRange(readings.OrderBy(r => r.Local, StringComparer.Ordinal));
        return new OmronExport([.. sorted], inAverage, unread);
    }

    static int ReadPressure(Section section, Guid person, List<OmronReading> readings)
    {
        var parsed = new List<PressureRow>();
        foreach (var row in section.Rows)
        {
            var when = When(section.Cell(row, "Date"), section.Cell(row, "Time"));
            var sys = Number(section.Cell(row, "Systolic (mmHg)"), 0);
            var dia = Number(section.Cell(row, "Diastolic (mmHg)"), 0);
            // A row without a parseable date, systolic or diastolic is skipped and is not counted
            // anywhere.
            if (when is null || sys is null || dia is null) continue;
            parsed.Add(new PressureRow(
                when.Value, sys.Value, dia.Value, Number(section.Cell(row, "Pulse (bpm)"), 0),
                section.Cell(row, "TruRead"),
                Flag(section.Cell(row, "Irregular heartbeat detected")),
                Flag(section.Cell(row, "Possible AFib")),
                section.Cell(row, "Device")));
        }

        // Mark the intermediates of any TruRead Average first.
        var inAverage = new HashSet<PressureRow>();
        // A TruRead reading inside the window of two Averages is still marked once, since the set
        // holds each row only once.
        foreach (var average in parsed.Where(r => r.Mode == "Average"))
            foreach (var r in parsed.Where(r => r.Mode == "TruRead" && r.At <= average.At
                                                && average.At - r.At <= TruReadWindow))
                inAverage.Add(r);

        foreach (var r in parsed.Where(r => !inAverage.Contains(r)))
        {
            // An Average takes its instant from the earliest intermediate that led to it.
            var group = r.Mode == "Average"
                ? parsed.Where(m => inAverage.Contains(m) && m.At <= r.At
                                    && r.At - m.At <= TruReadWindow).ToList()
                : new List<PressureRow>();
            // Readings at 08:00, 08:01 and 08:02 with an Average at 08:03 give the Average the
            // instant 08:00, while it keeps its own key and local time of 08:03.
            var atAverage = group.Count > 0 ? group.Min(m => m.At) : r.At;
            readings.Add(new OmronReading(
                $"bp:{Iso(r.At)}", Iso(r.At), Iso(atAverage),
                new Reading(Guid.Empty, person, Iso(r.At),
                    Systolic: r.Systolic, Diastolic: r.Diastolic, Pulse: r.Pulse,
                    // All or nothing: one flagged reading in the group flags the Average.
                    Irregular: r.Irregular || group.Any(m => m.Irregular),
                    // Same all-or-nothing rule for Possible AFib.
                    Afib: r.Afib || group.Any(m => m.Afib),
                    Source: Source, SourceName: r.Device.Length > 0 ? r.Device : DefaultDeviceName)));
        }

        // This counts the dropped intermediates, not the Averages; three readings folded into one
        // Average give 3.
        return inAverage.Count;
    }

    static void ReadBody(Section? body, Section? detail, Guid person,
        List<OmronReading> readings)
    {
        // One instant, one reading. Where an instant appears in both sections, the detailed
        // section fills in what the body section left blank.
        var merged = new SortedDictionary<string, Reading>(StringComparer.Ordinal);

        if (body is not null)
            foreach (var row in body.Rows)
            {
                var when = When(body.Cell(row, "Date"), body.Cell(row, "Time"));
                if (when is null) continue;
                var r = new Reading(
                    Guid.Empty, person, Iso(when.Value),
                    Weight: Number(body.Cell(row, "Weight (kg)"), 2),
                    BodyFat: Number(body.Cell(row, "Body fat (%)"), 1),
                    SkeletalMuscle: Number(body.Cell(row, "Skeletal Muscle %"), 1),
                    VisceralFat: Number(body.Cell(row, "Visceral Fat Level"), 1),
                    RestingMetabolism: Number(body.Cell(row, "Resting Metabolism"), 0),
                    Bmi: Number(body.Cell(row, "BMI"), 1),
                    Source: Source, SourceName: DefaultDeviceName);
                // Rows with no body values are dropped; a later row at the same minute replaces an
                // earlier one.
                if (r.IsBody) merged[r.At] = r;
            }

        if (detail is not null)
            foreach (var row in detail.Rows)
            {
                // No time cell is passed, so the date cell must carry its own hours and minutes;
                // every accepted format ends in a time, and a bare date is skipped.
                var when = When(detail.Cell(row, "Local measurement date"), "");
                if (when is null) continue;
                var r = new Reading(
                    Guid.Empty, person, Iso(when.Value),
                    Weight: Number(detail.Cell(row, "Weight (kg)"), 2),
                    BodyFat: Number(detail.Cell(row, "Body fat (%)"), 1),
                    SkeletalMuscle: Number(detail.Cell(row, "Skeletal Muscle %"), 1),
                    VisceralFat: Number(detail.Cell(row, "Visceral Fat Level"), 1),
                    RestingMetabolism: Number(detail.Cell(row, "Resting Metabolism"), 0),
                    Bmi: Number(detail.Cell(row, "BMI"), 1),
                    BodyAge: Number(detail.Cell(row, "Body age"), 0),
                    Source: Source, SourceName: DefaultDeviceName);
                if (!r.IsBody) continue;

                // When the detailed section repeats an instant already held, it only fills what
                // the body section left blank; Fill returns null when nothing changes, so the held
                // reading is kept as it is.
                merged[r.At] = merged.TryGetValue(r.At, out var held) ? Fill(held, r) ?? held : r;
            }

        // Sorted by the instant it will be written at.
        foreach (var (at, r) in merged)
            readings.Add(new OmronReading($"body:{at}", at, at, r));
    }

    /// <summary>
    /// What a later reading adds to the reading already held at its instant: whatever it has that
    /// the held one left blank. Returns null when nothing changes.
    /// </summary>
    public static Reading? Fill(Reading held, Reading read)
    {
        var filled = held with
        {
            Pulse = held.Pulse ?? read.Pulse,
            Irregular = held.Irregular || read.Irregular,
            Afib = held.Afib || read.Afib,
            Weight = held.Weight ?? read.Weight,
            BodyFat = held.BodyFat ?? read.BodyFat,
            SkeletalMuscle = held.SkeletalMuscle ?? read.SkeletalMuscle,
            VisceralFat = held.VisceralFat ?? read.VisceralFat,
            RestingMetabolism = held.RestingMetabolism ?? read.RestingMetabolism,
            Bmi = held.Bmi ?? read.Bmi,
            BodyAge = held.BodyAge ?? read.BodyAge,
            GlucoseWhen = held.GlucoseWhen.Length > 0 ? held.GlucoseWhen : read.GlucoseWhen,
        };
        // Record equality compares every member, so null means the read reading added nothing.
        return filled == held ? null : filled;
    }

    /// <summary>
    /// Whether a held reading is the same kind as a read one and falls within the export's span,
    /// widened by <see cref="Together"/> on both sides.
    /// </summary>
    public static bool IsSame(Reading held, Reading read, DateTimeOffset first, DateTimeOffset last)
    {
        // Readings of different kinds are never the same, even at one instant.
        if (held.IsBloodPressure != read.IsBloodPressure || held.IsBody != read.IsBody
            || held.IsGlucose != read.IsGlucose)
            return false;
        // For an export spanning 08:00 to 09:00, a held reading from 07:55 to 09:05 counts as the
        // same.
        var moment = held.Moment;
        return moment >= first - Together && moment <= last + Together;
    }

    static DateTime? When(string day, string time = "")
    {
        // OMRON writes the date two ways: "09 Mar 2026" and occasionally "9 Mar 2026".
        var stamp = time.Length > 0 ? $"{day} {time}" : day;
        // DateTimeStyles.None with these formats rejects seconds and surrounding text; "9:05" and
        // "09:05" are both accepted.
        return DateTime.TryParseExact(
            stamp, ["dd MMM yyyy HH:mm", "d MMM yyyy HH:mm", "dd MMM yyyy H:mm", "d MMM yyyy H:mm"],
            Invariant, DateTimeStyles.None, out var at) ? at : null;
    }

    /// <summary>
    /// Readings are keyed to the minute, so two readings in the same minute share one key.
    /// </summary>
    static string Iso(DateTime at) => at.ToString("yyyy-MM-dd'T'HH:mm", Invariant);

    static decimal? Number(string text, int decimals)
    {
        // Rounding is half away from zero: 72.345 kg at two places gives 72.35, and 1502.5 at none
        // gives 1503. Text that does not parse gives null.
        return decimal.TryParse(text, NumberStyles.Float, Invariant, out var n)
            ? Math.Round(n, decimals, MidpointRounding.AwayFromZero)
            : null;
    }

    static bool Flag(string text)
    {
        // A blank cell or "-" means the flag was not raised.
        var value = text.Trim();
        // Any other non-blank text, such as "Yes", raises the flag.
        return value.Length > 0 && value != "-";
    }
}
