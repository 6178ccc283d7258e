using Trail.Data;

namespace Trail.Sync;

/// <summary>
///   One device's identity and the household it belongs to.
/// </summary>
/// <remarks>
///   The identity is a pair of keys rather than one: a <see cref="DeviceKey"/> that signs and an
///   <see cref="AgreementKey"/> that keys are wrapped for. A device created before the agreement key
///   existed gets one when it is next opened.
/// </remarks>
public sealed class DeviceSession : IDisposable
{
    readonly string _profileFile;

    DeviceSession(string profileFile, DeviceProfile profile, DeviceKey key, AgreementKey agreement)
    {
        _profileFile = profileFile;
        _profile = profile;
        Key = key;
        Agreement = agreement;
        // Trust is rebuilt from the saved household on every open, so a device that pinned an
        // owner before quitting still holds that pin.
        Trust = profile.Trusted is { } household ? new HouseholdTrust(household) : null;
    }

    DeviceProfile _profile;

    public DeviceKey Key { get; }
    public AgreementKey Agreement { get; }
    public DeviceProfile Profile => _profile;

    /// <summary>The fingerprint someone joining this device's household reads out instead.</summary>
    public string Fingerprint => Key.Fingerprint;

    /// <summary>This device's household folder, or null if it has none.</summary>
    public ChangeFolder? Folder => _profile.SharedFolder is { } root ? new ChangeFolder(root) : null;

    /// <summary>The trust built from this device's household, or null if it belongs to none.</summary>
    /// <remarks>Kept alongside the saved household so a change from the folder is accepted only when
    /// the household it came in was actually signed; see <see cref="HouseholdTrust"/>.</remarks>
    public HouseholdTrust? Trust { get; private set; }

    /// <summary>
    /// Loads this device's profile from <paramref name="appFolder"/>, or starts one the first time the
    /// app runs.
    /// </summary>
    public static DeviceSession Open(string appFolder, string defaultDeviceName, IKeyStore? keys = null)
    {
        // Without a store given, keys are kept in a folder next to the profile.
        keys ??= new FileKeyStore(Path.Combine(appFolder, "keys"));

        string profileFile = Path.Combine(appFolder, "device.json");
        DeviceProfile? profile = DeviceProfile.Load(profileFile);

        if (profile is null)
        {
            profile = new DeviceProfile { DeviceId = NewDeviceId(), DeviceName = defaultDeviceName };
            profile.Save(profileFile);
        }
        else if (profile.SharedFolder is null && profile.Trusted is null
                 && defaultDeviceName.Length > 0 && profile.DeviceName != defaultDeviceName)
        {
            // A device that has joined nothing has no name anyone depends on, and its first name was
            // just a guess at what this device is called. Once it is part of a household the name is
            // shown back at people and written into the household file, so it is theirs to keep.
            profile = profile with { DeviceName = defaultDeviceName };
            profile.Save(profileFile);
        }

        DeviceKey key;
        // The signing key is stored under the device id. If it is missing it is regenerated and
        // saved, which gives the device a new identity key.
        if (keys.Load(profile.DeviceId) is { } privateKey) key = DeviceKey.Import(profile.DeviceId, privateKey);
        else
        {
            key = DeviceKey.Create(profile.DeviceId);
            keys.Save(profile.DeviceId, key.ExportPrivateKey());
        }

        // A device created before the split has one key and therefore no recorded agreement key, so one
        // is minted on the spot rather than refusing to open.
        string agreementFile = profile.DeviceId + ".agree";
        AgreementKey agreement;
        if (keys.Load(agreementFile) is { } agreementPrivate) agreement = AgreementKey.Import(agreementPrivate);
        else
        {
            agreement = AgreementKey.Create();
            keys.Save(agreementFile, agreement.Export());
        }

        return new DeviceSession(profileFile, profile, key, agreement);
    }

    /// <summary>
    /// The id is "d-" followed by the first 12 hex digits of a fresh GUID, 14 characters in all,
    /// for example "d-3f2a9c1b7e04".
    /// </summary>
    static string NewDeviceId() => $"d-{Guid.NewGuid():N}"[..14];

    public DeviceStatus Status
    {
        get
        {
            if (Trust is null) return DeviceStatus.Alone;
            // A device that the household does not list with any of these roles is still waiting
            // to be let in.
            return Trust.Trusted.RoleOf(Key.DeviceId) switch
            {
                MemberRole.Owner => DeviceStatus.Owner,
                MemberRole.Editor => DeviceStatus.Editor,
                MemberRole.Reader => DeviceStatus.Reader,
                _ => DeviceStatus.Waiting,
            };
        }
    }

    // ============ Household-level actions ============

    public void CreateHousehold(string sharedFolder, string memberId, string memberName)
    {
        EnsureAlone();
        // The device must be Alone before anything is written, so creating a household never
        // overwrites an existing membership.
        Household household = HouseholdAdmin.Create(new ChangeFolder(sharedFolder), Key, memberId, memberName, _profile.DeviceName);
        Trust = new HouseholdTrust(household);
        Save(_profile with { SharedFolder = sharedFolder, Trusted = household });
        PublishAgreement();
    }

    /// <summary>Points this device at an existing household and files a join request for it.</summary>
    /// <remarks>
    ///   The folder is taken on trust only once <paramref name="ownerFingerprint"/> is checked against it,
    ///   because a folder somebody else shared can carry a household that names an owner nobody here has
    ///   read out. The join request is left in the folder as well: that is how the owner learns this device
    ///   exists.
    /// </remarks>
    public void RequestJoin(string sharedFolder, string ownerFingerprint, DateTimeOffset now)
    {
        EnsureAlone();
        var folder = new ChangeFolder(sharedFolder);
        Household household = folder.ReadHousehold()
            ?? throw new HouseholdException(HouseholdError.NoHousehold, "There is no household in that folder yet.");

        // The household must have been signed by the device whose fingerprint was read out.
        HouseholdTrust? pinned = HouseholdTrust.Pin(household, ownerFingerprint)
            ?? throw new HouseholdException(HouseholdError.WrongOwner,
                "The household in that folder was not signed by the device with that fingerprint.");

        // The timestamp is written as round-trip "O" text in the invariant culture, so it reads
        // the same on every device.
        folder.WriteJoinRequest(new JoinRequest(Key.DeviceId, _profile.DeviceName, Key.PublicKey,
            now.ToString("O", System.Globalization.CultureInfo.InvariantCulture)));

        // The household is saved rather than held in memory: a device that crashes or is quit while it
        // waits must not forget that it has already pinned this owner.
        Trust = pinned;
        Save(_profile with
        {
            SharedFolder = sharedFolder,
            OwnerFingerprint = DeviceKey.NormaliseFingerprint(ownerFingerprint),
            Trusted = household,
        });
        PublishAgreement();
    }

    /// <summary>
    ///   Points this device at a household that has been physically moved to a different folder.
    /// </summary>
    /// <remarks>
    ///   The household in the new folder must be the one this device already has, or be signed by an
    ///   owner-device of it. The folder must not lag this device's own record of its changes, which is
    ///   what tells an unsynced move apart from a lost one.
    /// </remarks>
    public void Relocate(string sharedFolder, long ownWritten)
    {
        if (Trust is null)
            throw new HouseholdException(HouseholdError.NoHousehold, "This device belongs to no household.");

        var folder = new ChangeFolder(sharedFolder);
        Household candidate = folder.ReadHousehold()
            ?? throw new HouseholdException(HouseholdError.NoHousehold, "There is no household in that folder.");

        // At the same version it must be the same signed household; at another version it must be signed
        // by an owner-device of this one.
        bool same = candidate.Version == Trust.Trusted.Version
            ? candidate.Signature == Trust.Trusted.Signature
            : candidate.IsSignedByOwnerDeviceOf(Trust.Trusted);
        if (!same) throw new HouseholdException(HouseholdError.NotThisHousehold,
            "The household in that folder is not this device's.");

        // Compared against the folder's changes directory rather than its members.json, which a sync tool
        // can legitimately present out of step with the changes that have arrived.
        long theirs = folder.LastSeq(Key.DeviceId);
        // Equal counts pass, and so does a folder that has more of this device's changes than it
        // recorded.
        if (theirs < ownWritten) throw new HouseholdException(HouseholdError.FolderBehind,
            "That folder lacks changes this device has written.");

        Trust.Consider(candidate);
        Save(_profile with { SharedFolder = sharedFolder, Trusted = Trust.Trusted });
        // The folder is only written to after the profile is saved, so a failed write leaves the
        // new location already recorded.
        PublishIfBehind(folder);
    }

    /// <summary>Writes this device's household into the folder if the copy there is older; an owner's device only.</summary>
    void PublishIfBehind(ChangeFolder folder)
    {
        // Only an owner republishes, and only when the copy in the folder is strictly older. A
        // missing file is never replaced here.
        if (Trust is null || Status != DeviceStatus.Owner) return;
        if (folder.ReadHousehold() is { } published && published.Version < Trust.Trusted.Version)
            folder.WriteHousehold(Trust.Trusted);
    }

    /// <summary>
    ///   Picks up a household file that has arrived in the shared folder since this device last looked.
    /// </summary>
    /// <remarks>
    ///   A device that has not finished syncing the household file sees a Trust from before it arrived,
    ///   and would then refuse changes made under the newer household.
    /// </remarks>
    public bool Refresh()
    {
        if (Trust is null || Folder is not { } folder) return false;
        // An owner whose copy is newer than the folder's puts it back there.
        PublishAgreement();
        PublishIfBehind(folder);
        // Consider returns false when there is nothing newer or acceptable, and in that case the
        // profile is not saved again.
        if (!Trust.Consider(folder.ReadHousehold())) return false;
        Save(_profile with { Trusted = Trust.Trusted });
        return true;
    }

    /// <summary>Everyone in the folder who has asked to join and is not a member yet, oldest file first.</summary>
    public IReadOnlyList<JoinRequest> PendingRequests()
        => Trust is { } trust && Folder is { } folder ? HouseholdAdmin.Pending(folder, trust.Trusted) : Array.Empty<JoinRequest>();

    /// <summary>
    ///   Lets a device into the household this device owns.
    /// </summary>
    /// <param name="request">From <see cref="PendingRequests"/>, so its key has already been checked.</param>
    /// <param name="confirmedFingerprint">What the owner was shown, typed back at us.</param>
    /// <param name="memberId">An existing member, or null for a new one of <paramref name="memberName"/>.</param>
    public void Approve(JoinRequest request, string confirmedFingerprint,
        string? memberId, string? memberName, MemberRole role, MemberRole? deviceRole = null)
    {
        (ChangeFolder folder, HouseholdTrust trust) = Owner();
        // Approval adds the device before the keys are wrapped, so ShareKeys sees the new device
        // among the members it wraps keys for.
        HouseholdAdmin.Approve(folder, trust, Key, request, confirmedFingerprint, memberId, memberName, role, deviceRole);

        // The new device gets the space keys wrapped for it too.
        HouseholdAdmin.ShareKeys(folder, trust, Key, Agreement);
        // The owner's profile is saved from trust.Trusted, which the admin calls above have
        // updated.
        Save(_profile with { Trusted = trust.Trusted });
    }

    /// <summary>Turns a join request down.</summary>
    public void Decline(JoinRequest request)
    {
        (ChangeFolder folder, HouseholdTrust trust) = Owner();
        HouseholdAdmin.Decline(folder, trust, Key, request);
        Save(_profile with { Trusted = trust.Trusted });
    }

    /// <summary>
    ///   Whether this device's request is among those the household has declined.
    /// </summary>
    /// <remarks>
    ///   Matched on the request this device left in the folder.
    /// </remarks>
    public bool IsDeclined
        => Status == DeviceStatus.Waiting && Trust?.Trusted.Declined is { Count: > 0 } declined
            && Folder?.ReadJoinRequests().FirstOrDefault(r => r.DeviceId == Key.DeviceId) is { } mine
            && declined.Any(d => d.Is(mine));

    /// <summary>Asks again after a decline, with a fresh timestamp so the request is not just the one the owner said no to.</summary>
    public void AskAgain(DateTimeOffset now)
    {
        if (Status != DeviceStatus.Waiting || Folder is not { } folder)
            throw new HouseholdException(HouseholdError.NoHousehold, "This device is not waiting to join a household.");
        folder.WriteJoinRequest(new JoinRequest(Key.DeviceId, _profile.DeviceName, Key.PublicKey,
            now.ToString("O", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>Withdraws this device's request and forgets the household it was waiting on.</summary>
    /// <remarks>
    ///   The request is deleted first: if the delete fails, the household is kept, so the device still
    ///   answers as one waiting rather than as one that belongs nowhere while its request sits where the
    ///   owner can still approve it.
    /// </remarks>
    public void WithdrawRequest()
    {
        if (Status != DeviceStatus.Waiting)
            throw new HouseholdException(HouseholdError.AlreadyMember, "This device is not waiting to join.");
        // When there is no folder the delete is skipped, and Leave runs anyway.
        Folder?.DeleteJoinRequest(Key.DeviceId);
        Leave();
    }

    /// <summary>Gives a device its own role, or clears it; the owner only.</summary>
    public void SetDeviceRole(string deviceId, MemberRole? role)
    {
        (ChangeFolder folder, HouseholdTrust trust) = Owner();
        HouseholdAdmin.SetDeviceRole(folder, trust, Key, deviceId, role);
        Save(_profile with { Trusted = trust.Trusted });
    }

    public void SetMemberRole(string memberId, MemberRole role)
    {
        (ChangeFolder folder, HouseholdTrust trust) = Owner();
        HouseholdAdmin.SetMemberRole(folder, trust, Key, memberId, role);
        Save(_profile with { Trusted = trust.Trusted });
    }

    /// <summary>The one action a device cannot do to itself: taking a key out is done by somebody else's signature.</summary>
    public void RemoveDevice(string deviceId)
    {
        // This check comes before Owner(), so even an owner cannot remove its own device.
        if (deviceId == Key.DeviceId)
            throw new HouseholdException(HouseholdError.NotOwner, "A device does not remove itself.");
        (ChangeFolder folder, HouseholdTrust trust) = Owner();
        HouseholdAdmin.RemoveDevice(folder, trust, Key, deviceId, Agreement);
        Save(_profile with { Trusted = trust.Trusted });
    }

    /// <summary>Publishes or renews this device's agreement key in the household folder, signed with its identity key.</summary>
    /// <remarks>Best-effort by design: it is called from places that are about something else, and a folder that cannot be written to is no reason to refuse that.</remarks>
    public void PublishAgreement()
    {
        if (Folder is not { } folder) return;
        try
        {
            // The write is skipped only if the published key matches this device's key and is
            // signed by it. Anything else is overwritten.
            if (folder.ReadAgreement(Key.DeviceId) is { } current
                && current.PublicKey == Agreement.PublicKey && current.IsSignedBy(Key.PublicKey)) return;
            folder.WriteAgreement(AgreementNotice.Signed(Key, Agreement));
        }
        catch (IOException) { }
    }

    // ============ Encryption ============

    /// <summary>Whether the owner has encrypted the space every member shares.</summary>
    public bool Encrypts => Trust?.Trusted.Encryption is { On: true };

    /// <summary>Wraps the space keys for every device of every member, so they arrive without being handed one.</summary>
    /// <remarks>Returns whether there was anything to do.</remarks>
    public bool ShareKeys()
    {
        if (Status != DeviceStatus.Owner || Folder is not { } folder || Trust is not { } trust) return false;
        // A null result from ShareKeys means nothing was wrapped, and then the profile is left
        // unsaved.
        if (HouseholdAdmin.ShareKeys(folder, trust, Key, Agreement) is null) return false;
        Save(_profile with { Trusted = trust.Trusted });
        return true;
    }

    /// <summary>Turns encryption on or off; the owner only, and it says so rather than doing nothing.</summary>
    public void SetEncryption(bool on)
    {
        (ChangeFolder folder, HouseholdTrust trust) = Owner();
        // The agreement key is published first, so the folder holds it when encryption is switched
        // on.
        PublishAgreement();
        HouseholdAdmin.SetEncryption(folder, trust, Key, Agreement, on);
        Save(_profile with { Trusted = trust.Trusted });
    }

    /// <summary>Escrows the code that can open a space by itself; the owner only.</summary>
    public void SetRecovery(string code)
    {
        (ChangeFolder folder, HouseholdTrust trust) = Owner();
        HouseholdAdmin.SetRecovery(folder, trust, Key, Agreement, code);
        Save(_profile with { Trusted = trust.Trusted });
    }

    /// <summary>Whether the owner has escrowed a code, so that forgetting a passphrase is not the end of a space.</summary>
    public bool HasRecovery => Trust?.Trusted.Encryption?.Recovery is not null;

    /// <summary>
    ///   The keys this device holds, unwrapped with its agreement key.
    /// </summary>
    public IReadOnlyDictionary<int, byte[]> SpaceKeys
        => SpaceCrypto.KeysFor(Trust?.Trusted.Encryption, Key.DeviceId, Agreement);

    /// <summary>The names of member devices that have no copy of the current space key.</summary>
    public IReadOnlyList<string> DevicesWithoutKey()
    {
        Household? household = Trust?.Trusted;
        if (household?.Encryption is not { } e) return Array.Empty<string>();
        SpaceKey? current = e.Find(e.Current);
        var names = new List<string>();
        names.AddRange(household.Members.SelectMany(m => m.Devices)
            .Where(d => current?.For.ContainsKey(d.Id) != true)
            .Select(d => d.Name));
        return names;
    }

    public void Leave()
    {
        Trust = null;
        Save(_profile with { SharedFolder = null, OwnerFingerprint = null, Trusted = null });
    }

    /// <summary>An engine for this device's local history, or null if it is not yet a member of a household folder.</summary>
    public SyncEngine? Engine(TrailDb db, HybridClock? clock = null)
    {
        // A device that is still waiting to be let in has nothing it may write as.
        if (Trust is null || Folder is not { } folder
            || Status is DeviceStatus.Alone or DeviceStatus.Waiting)
            return null;

        return new SyncEngine(db, folder, Key, clock ?? new HybridClock(Key.DeviceId), Trust,
            household => Save(_profile with { Trusted = household }), Agreement);
    }

    // ---------------------------------------------------------------------

    /// <summary>The folder and trust of a device that is allowed to change the member list.</summary>
    (ChangeFolder folder, HouseholdTrust trust) Owner()
    {
        if (Status != DeviceStatus.Owner || Folder is not { } folder || Trust is not { } trust)
            throw new HouseholdException(HouseholdError.NotOwner, "Only an owner's device changes the member list.");
        return (folder, trust);
    }

    void EnsureAlone()
    {
        if (Status != DeviceStatus.Alone)
            throw new HouseholdException(HouseholdError.AlreadyMember, "This device already belongs to a household.");
    }

    void Save(DeviceProfile profile)
    {
        // Memory is updated before the file, so if the file write fails, this session still runs
        // on the new profile.
        _profile = profile;
        profile.Save(_profileFile);
    }

    public void Dispose() { Key.Dispose(); Agreement.Dispose(); }
}
