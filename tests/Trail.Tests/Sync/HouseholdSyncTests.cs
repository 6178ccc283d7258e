/*
 * Simulates separate runs of the command line by opening a fresh DeviceSession from a device's
 * folder for each step, so every piece of state has to survive in the device folders or the shared
 * folder. A pair of devices is joined through create, request, pending, approve and refresh.
 * Records are written through a device's engine and carried over by SyncAsync. Each test then
 * checks that trust holds: a removed device, a wrong fingerprint, a forged member list, a record
 * from a device not yet listed, and encrypted records.
 */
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
    /// <summary>
    /// One temporary root per test, holding a folder per device and the shared folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("trail-sync-").FullName;

    private string Home(string device) => Path.Combine(_root, device);
    private string Shared => Path.Combine(_root, "shared");
    private TrailDb Db(string device) => TrailDb.Open(Path.Combine(Home(device), "trail.db"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the device databases open, so they are cleared before
        // deleting.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    private static Dictionary<string, JsonElement> Text(string text)
        => new() { ["text"] = JsonSerializer.SerializeToElement(text) };

    /// <summary>The owner's laptop and a phone that asks to join and is approved as an editor.</summary>
    private (DeviceSession Owner, DeviceSession Other) JoinedPair()
    {
        // The order matters. The join request names the owner's fingerprint, the owner approves
        // with the fingerprint the request carries, and the phone only learns it is an editor on
        // Refresh. The sessions are returned open, and the caller disposes them.
        var owner = DeviceSession.Open(Home("a"), "laptop");
        var other = DeviceSession.Open(Home("b"), "phone");
        owner.CreateHousehold(Shared, "alice", "Alice");
        other.RequestJoin(Shared, owner.Fingerprint, DateTimeOffset.Now);
        var asked = Assert.Single(owner.PendingRequests());
        owner.Approve(asked, asked.Fingerprint, "bob", "Bob", MemberRole.Editor);
        other.Refresh();
        return (owner, other);
    }

    /// <summary>One command: the device opened from its folder, as each run of the program opens it.</summary>
    private T Run<T>(string device, Func<DeviceSession, T> command)
    {
        // Device "a" is always opened as the laptop and any other device as the phone.
        using var session = DeviceSession.Open(Home(device), device == "a" ? "laptop" : "phone");
        return command(session);
    }

    /// <summary>A record written the way the program writes one: through the device's engine.</summary>
    private async Task<T> Write<T>(string device, Func<IRecordWriter, Task<T>> write)
    {
        using var session = DeviceSession.Open(Home(device), device == "a" ? "laptop" : "phone");
        using var db = Db(device);
        return await write(session.Engine(db)!);
    }

    /// <summary>--sync.</summary>
    private async Task<SyncReport> Sync(string device)
    {
        using var session = DeviceSession.Open(Home(device), device == "a" ? "laptop" : "phone");
        using var db = Db(device);
        return await session.Engine(db)!.SyncAsync();
    }

    private async Task<string> TaskText(string device, Guid uid)
    {
        using var db = Db(device);
        return (await db.Tasks.SingleAsync(t => t.Uid == uid)).Text;
    }

    [Fact]
    public async Task JoinedDevicesExchangeRecordsAndARemovedDeviceIsRefused()
    {
        var ownerPrint = Run("a", a => { a.CreateHousehold(Shared, "alice", "Alice"); return a.Fingerprint; });
        var phone = Run("b", b =>
        {
            b.RequestJoin(Shared, ownerPrint, DateTimeOffset.Now);
            return (b.Key.DeviceId, b.Fingerprint);
        });
        var asked = Run("a", a => Assert.Single(a.PendingRequests()));
        Assert.Equal(phone, (asked.DeviceId, asked.Fingerprint));
        Run("a", a => { a.Approve(asked, phone.Fingerprint, "bob", "Bob", MemberRole.Editor); return 0; });
        // After approval the phone reads itself as an editor under member list version 2; the list
        // made at creation is version 1.
        Assert.Equal((DeviceStatus.Editor, 2), Run("b", b => { b.Refresh(); return (b.Status, b.Trust!.Trusted.Version); }));
        Assert.Empty(Run("a", a => a.PendingRequests()));

        var uid = await Write("a", w => w.AddAsync("task", Text("buy milk")));
        // The owner's own record is not applied again on its device; the phone applies it once.
        Assert.Equal(0, (await Sync("a")).Applied);
        Assert.Equal(1, (await Sync("b")).Applied);
        Assert.Equal("buy milk", await TaskText("b", uid));

        // The phone, not having looked since, writes after the owner has taken it off the list.
        Run("a", a => { a.RemoveDevice(phone.DeviceId); return 0; });
        await Write("b", async w => { await w.EditAsync("task", uid, Text("buy beer")); return 0; });

        // The owner refuses the removed device's change, so the task keeps its old text. The
        // phone, once refreshed, is back to Waiting.
        var refused = await Sync("a");
        Assert.Equal((0, 1), (refused.Applied, refused.Refused));
        Assert.Equal("buy milk", await TaskText("a", uid));
        Assert.Equal(DeviceStatus.Waiting, Run("b", b => { b.Refresh(); return b.Status; }));
    }

    [Fact]
    public void JoiningRefusesAFolderNotSignedByTheFingerprintReadOut()
    {
        using var owner = DeviceSession.Open(Home("a"), "laptop");
        using var other = DeviceSession.Open(Home("b"), "phone");
        owner.CreateHousehold(Shared, "alice", "Alice");

        // The phone names its own fingerprint instead of the owner's. The folder is not signed by
        // it, so the join fails, the phone stays Alone and no request is left behind.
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
        // The correct fingerprint, typed in lower case with spaces, is accepted for the request.
        other.RequestJoin(Shared, owner.Fingerprint.ToLowerInvariant().Replace("-", " "), DateTimeOffset.Now);

        // Approving with the owner's own fingerprint instead of the one in the request throws, and
        // the member list stays at version 1.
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
        // The forged list has a higher version, but it is signed with the editor's key.
        var forged = Household.Sign(trusted.Version + 1,
            [.. trusted.Members.Select(m => m with { Role = MemberRole.Owner })], other.Key);
        new ChangeFolder(Shared).WriteHousehold(forged);

        // Refresh returns false and records why, while the last trusted list, with the phone still
        // an editor, stays in force.
        Assert.False(owner.Refresh());
        Assert.Equal(MemberListRefusal.NotSignedByOwner, owner.Trust.Refusal);
        Assert.Equal(trusted, owner.Trust.Trusted);
        Assert.Equal(MemberRole.Editor, owner.Trust.Trusted.RoleOf(other.Key.DeviceId));
    }

    [Fact]
    public async Task RecordsWaitingBeforeAnUnreadableOneApplyOnceTheirDeviceIsListed()
    {
        var (owner, other) = JoinedPair();
        using var _ = owner;
        using var __ = other;
        var folder = new ChangeFolder(Shared);
        // Kept from before the tablet joins, so the list does not yet name the tablet.
        var phoneList = folder.ReadHousehold()!;
        using var tablet = DeviceSession.Open(Home("c"), "tablet");
        tablet.RequestJoin(Shared, owner.Fingerprint, DateTimeOffset.Now);
        var asked = owner.PendingRequests().Single(r => r.DeviceId == tablet.Key.DeviceId);
        owner.Approve(asked, asked.Fingerprint, "carol", "Carol", MemberRole.Editor);
        tablet.Refresh();
        var tabletList = folder.ReadHousehold()!;

        using var dbC = Db("c");
        IRecordWriter writer = tablet.Engine(dbC)!;
        var uid = await writer.AddAsync("task", Text("water the plants"));
        await writer.AddAsync("task", Text("feed the cat"));
        // The tablet's second record arrives broken, and the list that names the tablet arrives
        // after its records.
        File.WriteAllText(Path.Combine(Shared, "changes", tablet.Key.DeviceId, "000000000002.json"), "{");
        // Putting the older list back makes the tablet unknown to the phone for the first sync.
        folder.WriteHousehold(phoneList);

        using var dbB = Db("b");
        // No record from an unlisted device is applied. Once the list naming the tablet is back,
        // the readable first record applies and the broken one does not.
        Assert.Equal(0, (await other.Engine(dbB)!.SyncAsync()).Applied);
        folder.WriteHousehold(tabletList);
        Assert.Equal(1, (await other.Engine(dbB)!.SyncAsync()).Applied);
        Assert.Equal("water the plants", (await dbB.Tasks.SingleAsync(t => t.Uid == uid)).Text);
    }

    [Fact]
    public async Task SealedRecordsTravelSealedAndOpenOnTheOtherDevice()
    {
        var (owner, other) = JoinedPair();
        using var _ = owner;
        using var __ = other;
        // The phone has to refresh to learn that encryption is on before it can open sealed
        // records.
        owner.SetEncryption(true);
        other.Refresh();

        using var dbA = Db("a");
        using var dbB = Db("b");
        IRecordWriter writerA = owner.Engine(dbA)!;
        var uid = await writerA.AddAsync("task", Text("the safe's code"));

        // Record 1 of the owner, read straight from the shared folder, carries only its sealed
        // form and no plain fields.
        var written = new ChangeFolder(Shared).ReadOne(owner.Key.DeviceId, 1)!;
        Assert.NotNull(written.Sealed);
        Assert.Empty(written.Fields);

        // The phone opens the sealed record and stores the plain text.
        Assert.Equal(1, (await other.Engine(dbB)!.SyncAsync()).Applied);
        Assert.Equal("the safe's code", (await dbB.Tasks.SingleAsync(t => t.Uid == uid)).Text);
    }
}
