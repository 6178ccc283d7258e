/*
 * Each importer turns a file or a list of samples into readings for one person: OmronCsv for OMRON
 * exports, MySugrCsv for mySugr, and AppleHealth for Health samples. Readings judges single
 * readings and summarizes a day's blood pressure. The tests check unit conversions, rounding, how
 * related rows are merged or paired, and how many rows are skipped.
 */
using Trail.Engine.Health;
using Xunit;

namespace Trail.Tests.Engine;

public class HealthImportTests
{
    /// <summary>
    /// One random person id shared by every test; the importers only carry it into the readings.
    /// </summary>
    static readonly Guid Person = Guid.NewGuid();

    [Fact]
    public void OmronFoldsTruReadIntoItsAverageAndJoinsBothBodySections()
    {
        // The text starts with a byte order mark and holds three sections with their own header
        // rows: blood pressure, body weight, and body composition with a UTC and a local date. The
        // three rows from 08:00 to 08:02 are two TruRead rows and the Average row that goes with
        // them.
        var csv = "\uFEFFDate,Time,Systolic (mmHg),Diastolic (mmHg),Pulse (bpm),TruRead,Irregular heartbeat detected,Possible AFib,Device\n"
                + "09 Mar 2026,08:00,130,85,70,TruRead,-,-,M7\n"
                + "09 Mar 2026,08:01,126,83,68,TruRead,Yes,-,M7\n"
                + "09 Mar 2026,08:02,122,80,66,Average,-,-,M7\n"
                + "09 Mar 2026,20:15,118,76,,,-,-,\n"
                + "Date,Time,Weight (kg),Body fat (%),Skeletal Muscle %,Visceral Fat Level,Resting Metabolism,BMI\n"
                + "10 Mar 2026,07:30,72.345,21.04,33.1,7,1502.5,23.61\n"
                + "Measurement date,Local measurement date,Weight (kg),Body fat (%),Skeletal Muscle %,Visceral Fat Level,Resting Metabolism,BMI,Body age\n"
                + "10 Mar 2026 06:30,10 Mar 2026 07:30,72.3,21,33,7,1502,23.6,41\n";

        var export = OmronCsv.Read(csv, Person);

        // Averaged is 2, matching the two TruRead rows folded into the average. The three readings
        // are the folded morning reading, the 20:15 reading and one body reading.
        Assert.Equal(2, export.Averaged);
        Assert.Equal(3, export.Readings.Count);
        var average = export.Readings[0];
        // The folded reading takes the time of the first row (08:00) and the Average row's values
        // (122). It is marked irregular because one of the folded rows says Yes.
        Assert.Equal(("2026-03-09T08:00", 122m, true, "M7"), (average.First, average.Reading.Systolic, average.Reading.Irregular, average.Reading.SourceName));
        // The 20:15 row has no device, so it is given the source name "OMRON connect".
        Assert.Equal("OMRON connect", export.Readings[1].Reading.SourceName);
        var body = export.Readings[2].Reading;
        // Both body sections at 07:30 local time join into one reading. Weight 72.345 becomes
        // 72.35 and metabolism 1502.5 becomes 1503, so halves round away from zero. BodyAge, 41,
        // comes only from the second section.
        Assert.Equal((72.35m, 1503m, 41m), (body.Weight, body.RestingMetabolism, body.BodyAge));
    }

    [Fact]
    public void OmronWithoutAKnownSectionIsRefused()
    {
        Assert.Throws<OmronExportException>(() => OmronCsv.Read("Name,Value\nx,1\n", Person));
    }

    [Fact]
    public void MySugrConvertsMilligramsAndKeepsTheMealTag()
    {
        // The tags "Fasting, Sport" are reduced to the meal tag "fasting". "GMT+01:00" becomes a
        // one-hour offset. The second row has an unreadable time and is counted in OtherRows
        // rather than read.
        var csv = "Date,Time,Tags,Blood Sugar Measurement (mg/dL),Note,Time zone\n"
                + "\"Mar 9, 2026\",7:05:00 AM,\"Fasting, Sport\",100,,GMT+01:00\n"
                + "\"Mar 9, 2026\",not a time,,110,,\n";

        Assert.True(MySugrCsv.Looks(csv));
        var export = MySugrCsv.Read(csv, Person);

        var reading = Assert.Single(export.Readings);
        // 100 mg/dL is about 5.55 mmol/L, stored to one decimal as 5.6.
        Assert.Equal((5.6m, "fasting", "2026-03-09T07:05:00"), (reading.Reading.Glucose, reading.Reading.GlucoseWhen, reading.Reading.At));
        Assert.Equal(TimeSpan.FromHours(1), reading.Offset);
        Assert.Equal(1, export.OtherRows);
    }

    [Fact]
    public void AppleHealthPairsPressureWithTheNearestPulseOfItsSourceAndGroupsBodySamples()
    {
        // S fills both source fields with the same name.
        AppleHealthSample S(string uuid, AppleHealthKind kind, string at, decimal value, string source = "watch", decimal? second = null) =>
            new(uuid, kind, at, value, source, source, second);
        var readings = AppleHealth.ToReadings(
        [
            S("bp", AppleHealthKind.BloodPressure, "2026-03-09T08:00:00+01:00", 121.4m, second: 79.6m),
            S("far", AppleHealthKind.HeartRate, "2026-03-09T08:00:50+01:00", 90m),
            S("near", AppleHealthKind.HeartRate, "2026-03-09T07:59:50+01:00", 64m),
            S("other", AppleHealthKind.HeartRate, "2026-03-09T08:00:00+01:00", 99m, "phone"),
            S("w", AppleHealthKind.Weight, "2026-03-10T07:00:30+01:00", 70.456m, "scale"),
            S("f", AppleHealthKind.BodyFat, "2026-03-10T07:00:00+01:00", 20.04m, "scale"),
        ], Person);

        // The weight and the body fat are 30 seconds apart from the same scale and merge into one
        // reading under the weight's uuid. That reading, from the later day, comes before the
        // pressure.
        Assert.Equal(["w", "bp"], readings.Select(r => r.Uuid));
        // The pressure pairs with "near" (10 s earlier) rather than "far" (50 s later). "other"
        // sits at the exact time but comes from the phone, so it is passed over. 121.4 and 79.6
        // round to whole numbers.
        Assert.Equal((121m, 80m, 64m), (readings[1].Reading.Systolic, readings[1].Reading.Diastolic, readings[1].Reading.Pulse));
        Assert.Equal((70.46m, 20.0m), (readings[0].Reading.Weight!.Value, readings[0].Reading.BodyFat!.Value));
    }

    [Fact]
    public void AppleHealthGlucoseIsReadInMgPerDlAndStoredInMmolPerL()
    {
        var reading = Assert.Single(AppleHealth.ToReadings(
            [new AppleHealthSample("g", AppleHealthKind.Glucose, "2026-03-09T08:00:00+01:00", 100m, "meter", "meter")], Person));

        Assert.Equal(5.6m, reading.Reading.Glucose);
    }

    /// <summary>
    /// Equal systolic and diastolic flag the diastolic. A systolic of 400, or no systolic at all,
    /// flags the systolic.
    /// </summary>
    [Fact]
    public void ReadingsFlagImplausibleAndInvertedPressureAndSplitTheDayForTheSummary()
    {
        Reading R(string at, decimal? sys, decimal? dia) => new(Guid.NewGuid(), Person, at, sys, dia);

        Assert.Equal(HealthValue.Diastolic, Readings.Problem(R("2026-03-09T08:00", 80, 80)));
        Assert.Equal(HealthValue.Systolic, Readings.Problem(R("2026-03-09T08:00", 400, 80)));
        Assert.Equal(HealthValue.Systolic, Readings.Problem(R("2026-03-09T08:00", null, 80)));
        Assert.Null(Readings.Problem(R("2026-03-09T08:00", 120, 80)));

        var summary = Readings.Pressure([R("2026-03-09T08:00", 140, 90), R("2026-03-09T20:00", 121, 80)], null);
        // Averages: (140 + 121) / 2 = 130.5, rounded to 131, and (90 + 80) / 2 = 85. With no
        // target passed, only the 140/90 reading counts as over.
        Assert.Equal((2, 131m, 85m, 1), (summary.Count, summary.Systolic!.Value, summary.Diastolic!.Value, summary.OverTarget));
        // The 08:00 reading fills the morning slot and the 20:00 reading the evening slot.
        Assert.Equal((140m, 121m), (summary.MorningSystolic!.Value, summary.EveningSystolic!.Value));
    }
}
