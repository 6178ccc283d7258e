using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Sync;
using Xunit;

namespace Trail.Tests.Sync;

/// <summary>Two devices, each in a fresh folder of its own, and one shared folder between them,
/// taken through the steps of the command line (--create, --join, --pending, --approve, --sync,
/// --remove).</summary>
public sealed class HouseholdSyncTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("trail-sync-").FullName;

    private string Home(string device) => Path.Combine(_root, device);
    private string Shared => Path.Combine(_root, "shared");
    private TrailDb Db(string device) => TrailDb.Open(Path.Combine(Home(device), "trail.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    private static Dictionary<string, JsonElement> Text(string text)
        => new() { ["text"] = JsonSerializer.SerializeToElement(text) };

    /// <summary>The owner's laptop and a phone that asks to join and is approved as an editor.</summary>
    private (DeviceSession Owner, DeviceSession Other) JoinedPair()
    {
        var owner = DeviceSession.Open(Home("a"), "laptop");
        var other = DeviceSession.Open(Home("b"), "phone");
        owner.CreateHousehold(Shared, "alice", "Alice");
        other.RequestJoin(Shared, owner.Fingerprint, DateTimeOffset.Now);
        var asked = Assert.Single(owner.PendingRequests());
        owner.Approve(asked, asked.Fingerprint, "bob", "Bob", MemberRole.Editor);
        other.Refresh();
        return (owner, other);
    }

    [Fact]
    public async Task JoinedDevicesExchangeRecordsAndARemovedDeviceIsRefused()
    {
        var (owner, other) = JoinedPair();
        using var _ = owner;
        using var __ = other;
        Assert.Equal(DeviceStatus.Owner, owner.Status);
        Assert.Equal(DeviceStatus.Editor, other.Status);
        Assert.Equal(2, other.Trust!.Trusted.Version);
        Assert.Empty(owner.PendingRequests());

        using var dbA = Db("a");
        using var dbB = Db("b");
        IRecordWriter writerA = owner.Engine(dbA)!;
        var uid = await writerA.AddAsync("task", Text("buy milk"));
        Assert.Equal(0, (await owner.Engine(dbA)!.SyncAsync()).Applied);

        var arrived = await other.Engine(dbB)!.SyncAsync();
        Assert.Equal(1, arrived.Applied);
        Assert.Equal("buy milk", (await dbB.Tasks.SingleAsync(t => t.Uid == uid)).Text);

        // The phone writes with the engine it has, after the owner has taken it off the list.
        IRecordWriter writerB = other.Engine(dbB)!;
        owner.RemoveDevice(other.Key.DeviceId);
        await writerB.EditAsync("task", uid, Text("buy beer"));

        var refused = await owner.Engine(dbA)!.SyncAsync();
        Assert.Equal((0, 1), (refused.Applied, refused.Refused));
        Assert.Equal("buy milk", (await dbA.Tasks.SingleAsync(t => t.Uid == uid)).Text);
        Assert.Null(owner.Trust!.Trusted.DeviceOf(other.Key.DeviceId));
    }

    [Fact]
    public void JoiningRefusesAFolderNotSignedByTheFingerprintReadOut()
    {
        using var owner = DeviceSession.Open(Home("a"), "laptop");
        using var other = DeviceSession.Open(Home("b"), "phone");
        owner.CreateHousehold(Shared, "alice", "Alice");

        var error = Assert.Throws<HouseholdException>(() =>
            other.RequestJoin(Shared, other.Fingerprint, DateTimeOffset.Now));
        Assert.Equal(HouseholdError.WrongOwner, error.Error);
        Assert.Equal(DeviceStatus.Alone, other.Status);
        Assert.Empty(owner.PendingRequests());
    }

    [Fact]
    public void ApprovingRefusesAFingerprintThatIsNotTheRequests()
    {
        using var owner = DeviceSession.Open(Home("a"), "laptop");
        using var other = DeviceSession.Open(Home("b"), "phone");
        owner.CreateHousehold(Shared, "alice", "Alice");
        other.RequestJoin(Shared, owner.Fingerprint.ToLowerInvariant().Replace("-", " "), DateTimeOffset.Now);

        var error = Assert.Throws<HouseholdException>(() => owner.Approve(
            Assert.Single(owner.PendingRequests()), owner.Fingerprint, "bob", "Bob", MemberRole.Editor));
        Assert.Equal(HouseholdError.FingerprintMismatch, error.Error);
        Assert.Equal(1, owner.Trust!.Trusted.Version);
    }

    [Fact]
    public void AMemberListNotSignedByAnOwnerIsNotBelieved()
    {
        var (owner, other) = JoinedPair();
        using var _ = owner;
        using var __ = other;

        // The phone, an editor, signs a list that makes it the owner and puts it in the folder.
        var trusted = owner.Trust!.Trusted;
        var forged = Household.Sign(trusted.Version + 1,
            [.. trusted.Members.Select(m => m with { Role = MemberRole.Owner })], other.Key);
        new ChangeFolder(Shared).WriteHousehold(forged);

        Assert.False(owner.Refresh());
        Assert.Equal(MemberListRefusal.NotSignedByOwner, owner.Trust.Refusal);
        Assert.Equal(trusted, owner.Trust.Trusted);
        Assert.Equal(MemberRole.Editor, owner.Trust.Trusted.RoleOf(other.Key.DeviceId));
    }

    [Fact]
    public async Task SealedRecordsTravelSealedAndOpenOnTheOtherDevice()
    {
        var (owner, other) = JoinedPair();
        using var _ = owner;
        using var __ = other;
        owner.SetEncryption(true);
        other.Refresh();

        using var dbA = Db("a");
        using var dbB = Db("b");
        IRecordWriter writerA = owner.Engine(dbA)!;
        var uid = await writerA.AddAsync("task", Text("the safe's code"));

        var written = new ChangeFolder(Shared).ReadOne(owner.Key.DeviceId, 1)!;
        Assert.NotNull(written.Sealed);
        Assert.Empty(written.Fields);

        Assert.Equal(1, (await other.Engine(dbB)!.SyncAsync()).Applied);
        Assert.Equal("the safe's code", (await dbB.Tasks.SingleAsync(t => t.Uid == uid)).Text);
    }
}
