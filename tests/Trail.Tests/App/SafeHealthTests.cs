using Trail.Engine.Health;
using Trail.Sync;
using Trail.Tests.Cli;
using TrailApp.Desktop;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The sealed spaces, with their keys kept as the desktop program keeps them where it has no native keychain.</summary>
[Collection(AppHome.Name)]
public sealed class SafeHealthTests
{
    private static async Task WithKeychain(SealedSpace space, Func<Task> job)
    {
        Platform.Secret = service => new FileSecretItem(SealedSpace.ForThisFolder(service!));
        try { await job(); }
        finally
        {
            await space.LockAsync();
            space.Secret()!.Delete();
            Platform.Secret = null;
        }
    }

    [Fact]
    public Task SafeKeepsALoginThroughALock() => WithKeychain(SafeSpace.Space, async () =>
    {
        Assert.True(SafeSpace.IsOffered);
        SafeSpace.MakeHousehold(await SafeSpace.SetUpAsync(), AppHome.Fresh("safe"), "anna", "Anna");
        var safe = new SafeViewModel();
        await safe.LoadAsync();
        var login = new SafeNote(Guid.NewGuid(), "Bank", "") { Username = "anna", Password = "S3cret-pass", Totp = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ" };
        Assert.Null(await safe.SaveAsync(login, null));

        await safe.LockCommand.ExecuteAsync(null);
        Assert.Empty(safe.Entries);
        await safe.UnlockCommand.ExecuteAsync(null);

        await safe.SelectAsync(Assert.Single(safe.Notes));
        Assert.Equal((login.Username, login.Password), (safe.Selected.Username, safe.Selected.Password));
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
        Assert.Null(await health.SaveAsync(new Reading(Guid.NewGuid(), Guid.Empty, "2026-03-09T08:00", 128, 82, 66), null));
        Assert.Null(await health.SaveMedicationAsync(new Medication(Guid.NewGuid(), Guid.Empty, "Ramipril", ["08:00"], "5 mg"), null));

        await health.LockCommand.ExecuteAsync(null);
        Assert.Empty(health.Readings);
        await health.UnlockCommand.ExecuteAsync(null);

        var reading = Assert.Single(health.Readings);
        Assert.Equal((128m, 82m, 66m), (reading.Systolic, reading.Diastolic, reading.Pulse));
        Assert.Equal("Ramipril", Assert.Single(health.CurrentPlan).Name);
        Assert.Equal("0 of 1 doses taken today. Next at 08:00: Ramipril.", health.TodayLine);
    });
}
