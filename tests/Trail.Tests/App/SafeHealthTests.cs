/*
 * Tests the sealed safe and health spaces from end to end, with their keys kept in files. Each
 * test sets up a space, makes a household in a fresh home folder and saves records through a view
 * model. Most then lock and unlock and check that the records come back. WithKeychain points
 * Platform.Secret at file-kept secrets for the job, and afterwards removes the space and clears
 * every platform hook, so each test starts from a bare device. The health tests also cover
 * weight-only readings, the glucose time on a second edit, reading the device health store by
 * chosen source with its deletions, and medication notifications.
 */
using Trail.Engine.Health;
using Trail.Sync;
using Trail.Tests.Cli;
using TrailApp.Desktop;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The sealed spaces, with their keys kept as the desktop program keeps them where it has no native keychain.</summary>
[Collection(AppHome.Name)]
public sealed class SafeHealthTests
{
    /// <summary>
    /// Shared by all tests in the class and raised once for each removal, so the first removal is
    /// stamped one day ahead, the second two, and so on.
    /// </summary>
    private static int _removals;

    private static async Task WithKeychain(SealedSpace space, Func<Task> job)
    {
        // Every secret service gets a file-kept item for its folder; the null-forgiving operator
        // assumes the service name is always given.
        Platform.Secret = service => new FileSecretItem(SealedSpace.ForThisFolder(service!));
        try { await job(); }
        finally
        {
            // Removed with its key, so the next test sets it up afresh; each removal stamped apart, as one second holds one.
            await space.RemoveAsync(DateTime.Now.AddDays(++_removals));
            (Platform.Secret, Platform.DeviceHealth, Platform.DeviceNotifications) = (null, null, null);
        }
    }

    [Fact]
    public Task SafeKeepsALoginThroughALock() => WithKeychain(SafeSpace.Space, async () =>
    {
        // The safe must be offered once the file-kept secrets are in place.
        Assert.True(SafeSpace.IsOffered);
        // The result of SetUpAsync goes to MakeHousehold together with a fresh home folder and the
        // owner's handle and display name.
        SafeSpace.MakeHousehold(await SafeSpace.SetUpAsync(), AppHome.Fresh("safe"), "anna", "Anna");
        var safe = new SafeViewModel();
        await safe.LoadAsync();
        // The note carries a username, a password and a TOTP secret, so the unlocked view can show
        // a current code.
        var login = new SafeNote(Guid.NewGuid(), "Bank", "") { Username = "anna", Password = "S3cret-pass", Totp = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ" };
        // A null result is what the test takes as a save without an error message.
        Assert.Null(await safe.SaveAsync(login, null));

        await safe.LockCommand.ExecuteAsync(null);
        // Locking empties the entries, and unlocking must read the note back from the sealed
        // store.
        Assert.Empty(safe.Entries);
        await safe.UnlockCommand.ExecuteAsync(null);

        await safe.SelectAsync(Assert.Single(safe.Notes));
        Assert.Equal((login.Username, login.Password), (safe.Selected.Username, safe.Selected.Password));
        // The code is shown as two groups of three digits separated by a space, for example "123
        // 456".
        Assert.Matches(@"^\d{3} \d{3}$", safe.TotpCode);
    });

    [Fact]
    public Task HealthKeepsAReadingAndAMedicationThroughALock() => WithKeychain(HealthSpace.Space, async () =>
    {
        Assert.True(HealthSpace.IsOffered);
        SealedSpace.MakeHousehold(await HealthSpace.Space.SetUpAsync(), AppHome.Fresh("health"), "anna", "Anna");
        var health = new HealthViewModel();
        await health.LoadAsync();
        Assert.Equal("Me", health.PersonLine);   // the person button reads before a first reading makes the person
        // The person id is empty, and 128, 82 and 66 come back as systolic, diastolic and pulse.
        Assert.Null(await health.SaveAsync(new Reading(Guid.NewGuid(), Guid.Empty, "2026-03-09T08:00", 128, 82, 66), null));
        // The medication has a single dose time, which the today line below names as the next
        // dose.
        Assert.Null(await health.SaveMedicationAsync(new Medication(Guid.NewGuid(), Guid.Empty, "Ramipril", ["08:00"], "5 mg"), null));

        await health.LockCommand.ExecuteAsync(null);
        Assert.Empty(health.Readings);
        await health.UnlockCommand.ExecuteAsync(null);

        var reading = Assert.Single(health.Readings);
        Assert.Equal((128m, 82m, 66m), (reading.Systolic, reading.Diastolic, reading.Pulse));
        Assert.Equal("Ramipril", Assert.Single(health.CurrentPlan).Name);
        // No dose has been taken yet, so the line counts 0 of 1 and names the only time with the
        // medication.
        Assert.Equal("0 of 1 doses taken today. Next at 08:00: Ramipril.", health.TodayLine);
    });

    [Fact]
    public Task HealthTakesAWeightAloneAsABodyReading() => WithKeychain(HealthSpace.Space, async () =>
    {
        SealedSpace.MakeHousehold(await HealthSpace.Space.SetUpAsync(), AppHome.Fresh("weight"), "anna", "Anna");
        var health = new HealthViewModel();
        await health.LoadAsync();
        // A body reading is opened at the current time, and only its weight is filled.
        health.Editor.OpenNew(ReadingKind.Body, DateTimeOffset.Now);
        health.Editor.Weight = "72.5";
        await health.Editor.SaveCommand.ExecuteAsync(null);

        // An empty editor message means the save raised no complaint about the missing fields.
        Assert.Equal("", health.Editor.Message);
        // The last body line is built from the same localized text and the number formatted with
        // one decimal.
        Assert.Equal(Loc.T("health.row.weight", HealthViewModel.Num(72.5m, 1)), health.LastBody);
        health.ShowTabCommand.Execute(HealthTab.Body);
        Assert.Equal(72.5m, Assert.Single(health.Rows).Reading.Weight);
    });

    [Fact]
    public Task HealthKeepsTheGlucoseTimeWhenAReadingIsOpenedAgain() => WithKeychain(HealthSpace.Space, async () =>
    {
        SealedSpace.MakeHousehold(await HealthSpace.Space.SetUpAsync(), AppHome.Fresh("glucose"), "anna", "Anna");
        var health = new HealthViewModel();
        await health.LoadAsync();
        health.AddCommand.Execute(ReadingKind.Glucose);
        (health.Editor.Glucose, health.Editor.GlucoseChoice) = ("5.6", health.Editor.GlucoseTimes[1]);
        await health.Editor.SaveCommand.ExecuteAsync(null);
        health.ShowTabCommand.Execute(HealthTab.Glucose);

        // The saved row is reopened and only the value is changed, so the chosen time must survive
        // the edit.
        health.Open(Assert.Single(health.Rows));
        health.Editor.Glucose = "5.8";
        await health.Editor.SaveCommand.ExecuteAsync(null);
        // Single also shows that the second save replaced the reading instead of adding one.
        var reading = Assert.Single(health.Readings);
        Assert.Equal((5.8m, "fasting"), (reading.Glucose, reading.GlucoseWhen));
    });

    [Fact]
    public Task AppleHealthReadsTheChosenSourceOnceAndTakesOutWhatTheDeviceDeleted() => WithKeychain(HealthSpace.Space, async () =>
    {
        // The file-backed health store is installed before the space is set up.
        Platform.DeviceHealth = new FileDeviceHealth();
        var file = new DeviceFile<FileDeviceHealth.Held>("health.json");
        // Each sample is a blood pressure taken today at the given hour, with the source in both
        // name fields and a fixed last value of 80.
        static AppleHealthSample Pressure(string uuid, string source, string hour, decimal high) =>
            new(uuid, AppleHealthKind.BloodPressure, $"{AppServices.Today}T{hour}:00", high, source, source, 80);
        // Two samples come from the cuff and one from the watch.
        AppleHealthSample[] samples = [Pressure("a1", "cuff", "07", 131), Pressure("a2", "cuff", "08", 126), Pressure("b1", "watch", "09", 140)];
        file.Write(new() { Samples = [.. samples] });
        SealedSpace.MakeHousehold(await HealthSpace.Space.SetUpAsync(), AppHome.Fresh("apple"), "anna", "Anna");
        var health = new HealthViewModel();
        await health.LoadAsync();
        // Turning the device link on lists the sources, and only the cuff is chosen.
        await health.ToggleAppleCommand.ExecuteAsync(null);
        health.AppleSources.Single(s => s.Name == "cuff").IsChosen = true;

        await health.ReadAppleCommand.ExecuteAsync(null);
        // Only the cuff's 131 and 126 are read, in time order, while the watch's 140 stays out.
        Assert.Equal([131m, 126m], health.Readings.OrderBy(r => r.At).Select(r => r.Systolic));
        await health.ReadAppleCommand.ExecuteAsync(null);
        // A second read finds nothing new, so the status shows zero in all three counts.
        Assert.Equal(Loc.T("health.apple.read", 0, 0, 0), health.AppleStatus);

        // The device now reports a2 as deleted and no longer lists it.
        file.Write(new() { Samples = [samples[0], samples[2]], Deleted = ["a2"] });
        await health.ReadAppleCommand.ExecuteAsync(null);
        // The reading taken from a2 is removed, which leaves only 131.
        Assert.Equal(131m, Assert.Single(health.Readings).Systolic);
    });

    [Fact]
    public Task MedicationTimesStayOnTheDeviceAsNotificationsUntilTheSpaceGoes() => WithKeychain(HealthSpace.Space, async () =>
    {
        // Notifications go to a file that the test reads back.
        Platform.DeviceNotifications = new FileDeviceNotifications();
        var file = new DeviceFile<List<DeviceNotification>>("notifications.json");
        SealedSpace.MakeHousehold(await HealthSpace.Space.SetUpAsync(), AppHome.Fresh("remind"), "anna", "Anna");
        var shell = new MainViewModel();
        await shell.Health.LoadAsync();
        Assert.Null(await shell.Health.SaveMedicationAsync(new Medication(Guid.NewGuid(), Guid.Empty, "Ramipril", ["08:00", "20:00"], "5 mg"), null));
        // By default each dose time gives one notification that leaves the medication name out.
        Assert.Equal(["Medication due at 08:00", "Medication due at 20:00"], file.Read().Select(n => n.Body));

        shell.Health.ReminderNames = true;
        // Turning on reminder names rewrites the stored notifications at once, with the name
        // appended.
        Assert.Equal(["Medication due at 08:00: Ramipril", "Medication due at 20:00: Ramipril"], file.Read().Select(n => n.Body));
        await shell.RemoveHealthCommand.ExecuteAsync(null);
        // Removing the health space takes all of its notifications off the device.
        Assert.Empty(file.Read());
    });
}
