using System;
using System.Collections.Generic;
using System.Linq;

namespace Trail.Sync;

/// Carrying out a decision made on the owner's machine.
///
/// Approving a device writes the household again. The next `Trust` pass on any device
/// sees that list, takes it, and adds the member or the device. The owner never reaches
/// into their machines; the joining people restart — they are waiting anyway.
///
/// Authority is the key signature in the list, not the list's place in the folder. Only
/// `Household.Sign` can put one there, and it gives itself only to a key that is in the
/// list and whose signature is the list's own.
public static class HouseholdAdmin
{
    /// The folder's first household: one member — the owner — one device, this one.
    public static Household Create(ChangeFolder folder, DeviceKey ownerDevice, string memberId, string name, string deviceName)
    {
        // Creating over an existing household would replace its signed list, so any household
        // already present refuses the call and nothing is written.
        if (folder.ReadHousehold() is not null)
            throw new HouseholdException(HouseholdError.AlreadyHousehold, "The folder already holds a household.");
        // Version 1 is the starting point; every later change goes through Publish, which raises
        // the version by one each time.
        var household = Household.Sign(1,
            [new Member(memberId, name, MemberRole.Owner,
                [new DeviceEntry(ownerDevice.DeviceId, deviceName, ownerDevice.PublicKey)])],
            ownerDevice);
        folder.WriteHousehold(household);
        return household;
    }

    /// The devices asking to join and not yet decided on.
    public static IReadOnlyList<JoinRequest> Pending(ChangeFolder folder, Household trusted)
        => folder.ReadJoinRequests()
            .Where(r => trusted.DeviceOf(r.DeviceId) is null)
            .Where(r => trusted.Declined?.Any(d => d.Is(r)) != true)
            .ToList();

    /// Say no. The device's key and the fingerprint we saw stay in the record, so a
    /// later join with a different key is a different request, not this one again.
    public static Household Decline(ChangeFolder folder, HouseholdTrust trust, DeviceKey ownerDevice, JoinRequest request)
    {
        // A null declined list reads as empty, so the first decline starts the record.
        var declined = trust.Trusted.Declined ?? [];
        return Publish(folder, trust, ownerDevice, trust.Trusted.Members.ToList(), trust.Trusted.Encryption,
            [.. declined, new DeclinedRequest(request.DeviceId, request.Fingerprint, request.RequestedAt)]);
    }

    /// Add the joining device to the watched list — as a member, if the person is new. The
    /// fingerprint travels on the request, so the typed confirmation is against
    /// the record that asked, not one taken from the folder a second time. The member's
    /// role is set then; "a member's role is chosen when the member is added".
    ///
    /// `deviceRole` is what this device may do here, only where it is weaker than the
    /// member's: a device cannot be granted more than its person has. Null
    /// is "no lower, no raise" — no note in the household.
    public static Household Approve(ChangeFolder folder, HouseholdTrust trust, DeviceKey ownerDevice,
        JoinRequest request, string confirmedFingerprint,
        string memberId, string memberName, MemberRole role,
        MemberRole? deviceRole = null)
    {
        // The typed fingerprint is normalised before comparing. The request's own fingerprint is
        // compared as stored, so a mismatch throws before anything is built or written.
        if (request.Fingerprint != DeviceKey.NormaliseFingerprint(confirmedFingerprint))
            throw new HouseholdException(HouseholdError.FingerprintMismatch,
                "The fingerprint does not match the request; nothing was approved.");

        var members = trust.Trusted.Members.ToList();
        var found = members.FindIndex(m => m.Id == memberId);
        // An existing member keeps the role already in the list and `role` is not used. `role`
        // only applies when the member is new, and `memberName` is used only then too.
        var memberRole = found >= 0 ? members[found].Role : role;
        // The device's note is capped against the role the member will actually hold, not against
        // `role` as passed.
        var entry = new DeviceEntry(request.DeviceId, request.DeviceName, request.PublicKey, OwnRole(memberRole, deviceRole));
        if (found >= 0)
        {
            // Another machine of a member already in the list.
            members[found] = members[found] with { Devices = [..members[found].Devices, entry] };
        }
        else
        {
            members.Add(new Member(memberId, memberName, role, [entry]));
        }
        // The encryption and declined list carry over unchanged. The new device gets no space key
        // here; it gets wraps through later sharing once its agreement key is on the folder.
        return Publish(folder, trust, ownerDevice, members);
    }

    /// Change what one device may do here. Never more than its member's role — the
    /// household refuses the list otherwise. Throws when no such device.
    public static Household SetDeviceRole(ChangeFolder folder, HouseholdTrust trust,
        DeviceKey ownerDevice, string deviceId, MemberRole? role)
    {
        // This checks that the device exists before anything is rebuilt, so an unknown id never
        // produces a new version identical to the old one.
        if (trust.Trusted.DeviceOf(deviceId) is null)
            throw new ArgumentException($"No device {deviceId} in the household.", nameof(deviceId));
        var members = trust.Trusted.Members.Select(member => member with
        {
            Devices = [..member.Devices.Select(device =>
                device.Id == deviceId ? device with { Role = OwnRole(member.Role, role) } : device)],
        }).ToList();
        return Publish(folder, trust, ownerDevice, members);
    }

    /// Change a member's role everywhere it applies — each of their devices is re-capped
    /// against the new role, so a spare role note that now goes past it is taken away
    /// rather than refused. Throws when there is no such member.
    public static Household SetMemberRole(ChangeFolder folder, HouseholdTrust trust,
        DeviceKey ownerDevice, string memberId, MemberRole role)
    {
        // The member is looked up first so that an unknown id throws instead of publishing an
        // unchanged list under a higher version.
        if (trust.Trusted.Find(memberId) is null)
            throw new ArgumentException($"No member {memberId} in the household.", nameof(memberId));
        var members = trust.Trusted.Members.Select(member => member.Id != memberId ? member
            : member with
            {
                Role = role,
                Devices = [..member.Devices.Select(device => device with { Role = OwnRole(role, device.Role) })],
            }).ToList();
        return Publish(folder, trust, ownerDevice, members);
    }

    /// A member's role as a device may spend it: itself, weakened to the device's note
    /// where the note is weaker. No note is no change.
    static MemberRole? OwnRole(MemberRole member, MemberRole? device)
        => device is { } role && role > member ? role : null;

    /// Take a device off the list: it stops counting for syncing at the next
    /// household pass. Its fingerprint is kept among the declined, so its key cannot come
    /// back as a pending request.
    ///
    /// When encryption is on, the space is rotated so the device cannot read anything
    /// sealed from then on. That needs the owner to be able to re-wrap the new key,
    /// so it needs the owner's (private) agreement key here — without it there is nothing
    /// to wrap with and the removal throws.
    public static Household RemoveDevice(ChangeFolder folder, HouseholdTrust trust,
        DeviceKey ownerDevice, string deviceId, AgreementKey? ownerAgreement = null)
    {
        // An unknown device id removes nothing from the members; the call still goes on to
        // publish, and to rotate when keys exist.
        var members = trust.Trusted.Members.Select(member => member with
        {
            Devices = [.. member.Devices.Where(d => d.Id != deviceId)],
        }).ToList();
        var declined = trust.Trusted.Declined?.ToList() ?? [];
        // Only the first request from this device is recorded. A device that never left a request
        // on the folder is removed without a declined record.
        var joinedWith = folder.ReadJoinRequests().FirstOrDefault(r => r.DeviceId == deviceId);
        // This avoids recording the same request twice when the device was already declined.
        if (joinedWith is not null && !declined.Any(d => d.Is(joinedWith)))
            declined.Add(new DeclinedRequest(joinedWith.DeviceId, joinedWith.Fingerprint, joinedWith.RequestedAt));

        var encryption = trust.Trusted.Encryption;
        if (encryption is { Keys.Count: > 0 })
        {
            /// The removed device is no longer a recipient and the new key is not given to
            /// it: it reads the older keys and nothing sealed since.
            var keys = encryption.Keys.Select(k => k with
            {
                For = Ordered(k.For.Where(w => w.Key != deviceId)),
            }).ToList();
            // Recipients are worked out from the household without the removed device, so it gets
            // no wrap of the new key.
            var household = trust.Trusted with { Members = members };
            // The new key number is one past the highest existing id, not past the count. With ids
            // 1 and 3, the new key is 4.
            var next = encryption.Keys.Max(k => k.Id) + 1;
            var key = SpaceCrypto.NewKey();
            keys.Add(new SpaceKey(next, Ordered(Recipients(folder, household, encryption)
                .Select(a => KeyValuePair.Create(a.Key, SpaceCrypto.Wrap(key, a.Value, a.Key, next))))));
            encryption = encryption with { Current = next, Keys = keys };
            /// Rotation needs an own key (above). Without one this device cannot keep the
            /// space's key under the new number, and the removal would leave it locked out
            /// of sealing; the owner turns encryption off instead.
            if (ownerAgreement is null || !keys[^1].For.ContainsKey(ownerDevice.DeviceId))
                throw new HouseholdException(HouseholdError.NoSpaceKey,
                    "This device has no agreement key of its own to keep the space's new key with.");
        }
        // Rotation keeps encryption's On flag as it was, so removing a device while encryption is
        // off still rotates when keys exist.
        return Publish(folder, trust, ownerDevice, members, encryption, declined);
    }

    /// Turn encryption on or off. Turning on mints the folder's first space key and
    /// hands it to every device holding an agreement key to that device; turning off keeps
    /// the keys (set aside, ready if wanted again).
    public static Household SetEncryption(ChangeFolder folder, HouseholdTrust trust,
        DeviceKey ownerDevice, AgreementKey ownerAgreement, bool on)
    {
        var encryption = trust.Trusted.Encryption;
        if (!on)
        {
            // Turning off when it is already off, or never set, returns the current household
            // without writing a new version.
            if (encryption is not { On: true })
                return trust.Trusted;
            return Publish(folder, trust, ownerDevice, trust.Trusted.Members.ToList(),
                encryption with { On = false });
        }
        // Turning on always checks support first, even when keys already exist.
        if (!SpaceCrypto.IsSupported)
            throw new HouseholdException(HouseholdError.EncryptionUnsupported,
                "This device has no AES-GCM.");
        var agreements = Agreements(folder, trust.Trusted);
        /// No change mid-sync: every device we know about must already have an
        /// agreement key on this folder before the key is handed out — we cannot give what
        /// we cannot reach. Names are enough for the message.
        var bare = trust.Trusted.Members.SelectMany(m => m.Devices)
            .Where(d => !agreements.ContainsKey(d.Id)).Select(d => d.Name).ToList();
        if (bare.Count > 0)
            throw new HouseholdException(HouseholdError.DevicesWithoutKey,
                $"No agreement key yet from: {string.Join(", ", bare)}.");
        // Null encryption and encryption without keys are both handled as a first enrolment.
        if (encryption is not { Keys.Count: > 0 })
        {
            /// First time: enrol the space, keeping the wrapped recovery recipient that is
            /// already there.
            var key = SpaceCrypto.NewKey();
            // The first key is always number 1. The recovery wrap is made here only if a recovery
            // public key is already in the household.
            var first = new SpaceKey(1, Ordered(Recipients(folder, trust.Trusted, encryption)
                .Select(a => KeyValuePair.Create(a.Key, SpaceCrypto.Wrap(key, a.Value, a.Key, 1)))));
            return Publish(folder, trust, ownerDevice, trust.Trusted.Members.ToList(),
                new SpaceEncryption(true, 1, [first]) { Recovery = encryption?.Recovery });
        }
        /// Keys minted on other machines raise the bar before the switch: every key of the
        /// space reaches every recipient, of that device and of the recovery code.
        var sharedWhenOn = WithKeysShared(folder, trust.Trusted, ownerDevice, ownerAgreement)
            ?? encryption;
        return Publish(folder, trust, ownerDevice, trust.Trusted.Members.ToList(), sharedWhenOn with { On = true });
    }

    /// Make sure this (owner's) device holds every key of the space and every recipient
    /// gets every key: the raise-the-bar rule of joining an enrolled space. Runs at
    /// each `Trust` pass — a device that came to this folder with an already-enrolled
    /// encryption has keys this device never saw, and some device the owner hand-carried a
    /// key to lacks every key but the newest. This publishes only when there was something
    /// to do; returns the household it published, or null.
    public static Household? ShareKeys(ChangeFolder folder, HouseholdTrust trust,
        DeviceKey ownerDevice, AgreementKey ownerAgreement)
    {
        // A non-owner device returns null instead of reaching Publish, which would throw NotOwner
        // on every Trust pass.
        if (trust.Trusted.RoleOf(ownerDevice.DeviceId) != MemberRole.Owner)
            return null;
        var sharedWhenOn = WithKeysShared(folder, trust.Trusted, ownerDevice, ownerAgreement);
        return sharedWhenOn is null
            ? null
            : Publish(folder, trust, ownerDevice, trust.Trusted.Members.ToList(), sharedWhenOn);
    }

    /// The encryption with this device's own keys carried to every recipient, or null when
    /// there is nothing to carry (no keys, or every recipient already holds them).
    static SpaceEncryption? WithKeysShared(ChangeFolder folder, Household household,
        DeviceKey ownerDevice, AgreementKey ownerAgreement)
    {
        var encryption = household.Encryption;
        if (encryption is not { Keys.Count: > 0 })
            return null;
        var mine = SpaceCrypto.KeysFor(encryption, ownerDevice.DeviceId, ownerAgreement);
        var agreements = Recipients(folder, household, encryption);
        var changed = false;
        var keys = encryption.Keys.Select(key =>
        {
            // Keys this device cannot open stay as they are; it can only pass on keys it holds.
            if (!mine.TryGetValue(key.Id, out var plain))
                return key;
            var missing = agreements.Where(a => !key.For.ContainsKey(a.Key)).ToList();
            // Existing wraps are kept and only absent recipients are added, so a recipient that
            // already holds a key never gets a second wrap of it.
            if (missing.Count == 0)
                return key;
            changed = true;
            return key with
            {
                For = Ordered([..key.For, ..missing.Select(a =>
                    KeyValuePair.Create(a.Key, SpaceCrypto.Wrap(plain, a.Value, a.Key, key.Id)))]),
            };
        }).ToList();
        // Null means nothing changed, and callers take that as "do not publish".
        return changed ? encryption with { Keys = keys } : null;
    }

    /// Set the recovery code. The space needs at least one key to wrap against:
    /// enrol it first (SetEncryption on), then code. The code may be replaced later; the
    /// device entries stay as they are.
    public static Household SetRecovery(ChangeFolder folder, HouseholdTrust trust,
        DeviceKey ownerDevice, AgreementKey ownerAgreement, string code)
    {
        var encryption = trust.Trusted.Encryption;
        if (encryption is not { Keys.Count: > 0 })
            throw new HouseholdException(HouseholdError.NoSpaceKey,
                "The space has no keys for a recovery code to open.");
        var mine = SpaceCrypto.KeysFor(encryption, ownerDevice.DeviceId, ownerAgreement);
        // Every key must be openable here, or the recovery code would open only part of the space.
        if (encryption.Keys.Any(k => !mine.ContainsKey(k.Id)))
            throw new HouseholdException(HouseholdError.NoSpaceKey,
                "This device does not hold every key of the space.");
        var recovery = RecoveryCode.Make(code);
        var keys = encryption.Keys.Select(k => k with
        {
            /// The recovery entry is the code's own wrapping: replacing it never touches
            /// the device entries or the wraps of files already sealed.
            For = Ordered(k.For.Where(w => w.Key != "recovery")
                .Append(KeyValuePair.Create("recovery",
                    SpaceCrypto.Wrap(mine[k.Id], recovery.PublicKey, "recovery", k.Id)))),
        }).ToList();
        return Publish(folder, trust, ownerDevice, trust.Trusted.Members.ToList(),
            encryption with { Keys = keys, Recovery = recovery });
    }

    /// Who holds which key: every agreement key on this folder, and the recovery code's
    /// public one where the household keeps it — a wrap is made for every recipient whose
    /// key is here. A recipient without a key noted on this folder yet gets
    /// none until then — "no change mid-sync".
    static IReadOnlyDictionary<string, string> Recipients(ChangeFolder folder, Household household,
        SpaceEncryption? encryption)
    {
        // An agreement is a recipient only if its device is still in the household and its notice
        // checks out against that device's key.
        var recipients = new Dictionary<string, string>(Agreements(folder, household), StringComparer.Ordinal);
        if (encryption?.Recovery is { } recovery)
            recipients["recovery"] = recovery.PublicKey;
        return recipients;
    }

    /// The agreement keys on this folder, by device: only those whose notice is signed by
    /// the device's own key in the household.
    public static IReadOnlyDictionary<string, string> Agreements(ChangeFolder folder, Household household)
    {
        var agreements = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var device in household.Members.SelectMany(m => m.Devices))
        {
            // A notice without a valid signature is skipped silently, so that device counts as
            // having no agreement key yet.
            if (folder.ReadAgreement(device.Id) is { } notice && notice.IsSignedBy(device.PublicKey))
                agreements[device.Id] = notice.PublicKey;
        }
        return agreements;
    }

    static IReadOnlyDictionary<string, WrappedKey> Ordered(IEnumerable<KeyValuePair<string, WrappedKey>> wrapped)
    {
        var ordered = new Dictionary<string, WrappedKey>(StringComparer.Ordinal);
        // Entries are inserted in ordinal key order, so signing sees the same layout however the
        // wraps were gathered. Later duplicates overwrite earlier ones.
        foreach (var (id, blob) in wrapped.OrderBy(w => w.Key, StringComparer.Ordinal))
            ordered[id] = blob;
        return ordered;
    }

    static Household Publish(ChangeFolder folder, HouseholdTrust trust, DeviceKey ownerDevice, List<Member> members)
        => Publish(folder, trust, ownerDevice, members, trust.Trusted.Encryption);

    static Household Publish(ChangeFolder folder, HouseholdTrust trust, DeviceKey ownerDevice, List<Member> members,
        SpaceEncryption? encryption, IReadOnlyList<DeclinedRequest>? declined = null)
    {
        // The ownership check uses the trusted household before the change, so an owner can still
        // publish a list that demotes its own device, as long as another owner device stays.
        if (trust.Trusted.RoleOf(ownerDevice.DeviceId) != MemberRole.Owner)
            throw new HouseholdException(HouseholdError.NotOwner,
                "Only an owner's device changes the member list.");
        // The version is always one above the trusted one. A null declined list keeps the current
        // record instead of clearing it.
        var household = Household.Sign(trust.Trusted.Version + 1, members, ownerDevice, encryption,
            declined ?? trust.Trusted.Declined);
        if (!household.HasOwnerDevice)
            throw new HouseholdException(HouseholdError.NoOwnerLeft,
                "No device would be left to act as an owner; nothing was changed.");
        // The new list goes through the same acceptance as any list read from the folder. A list
        // it refuses is never written.
        if (!trust.Consider(household))
            throw new InvalidOperationException($"The new member list was not accepted: {trust.Rejected}.");
        folder.WriteHousehold(household);
        return household;
    }
}
