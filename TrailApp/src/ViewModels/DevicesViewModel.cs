using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Ce qui mène une espace partagée, lorsqu’il y en a une : les appareils
/// autorisés, les demandes en attente, les copies offertes.
/// </summary>
public partial class DevicesViewModel : ViewModelBase
{
    /// <summary>
    /// Without arguments, the view follows the private space as a normal, non-sealed space.
    /// </summary>
    public DevicesViewModel() : this(() => AppServices.Private, false)
    {
    }

    public DevicesViewModel(Func<Workspace?> space, bool isSafe = false)
        : this(space, isSafe ? SealedKind.Safe : SealedKind.None)
    {
    }

    public DevicesViewModel(Func<Workspace?> space, SealedKind kind)
    {
        _space = space;
        Kind = kind;
    }

    /// <summary>
    /// L’espace en cours, telle que <see cref="Load"/> la voit : l’espace
    /// privé par défaut, le coffre pour la vue construite sur lui.
    /// </summary>
    private Workspace? Space => _space();

    /// <summary>
    /// The labels are built once, in the language active when the type is first used.
    /// </summary>
    public static IReadOnlyList<RoleChoice> RoleChoices { get; } =
        [.. Enum.GetValues<MemberRole>().Select(role => new RoleChoice(role, Loc.T($"role.{role}")))];

    private IFolderPicker? _folderPicker;

    /// <summary>Le sélecteur de dossiers ; celui de l’application par défaut.</summary>
    public IFolderPicker? FolderPicker
    {
        // An explicitly set picker takes precedence. When it is cleared back to null, the
        // application's picker is used again.
        get => _folderPicker ?? AppServices.Picker;
        set => _folderPicker = value;
    }

    /// <summary>
    /// When there is no workspace, this gives an empty string rather than throwing, so the bindings
    /// still resolve.
    /// </summary>
    public string Fingerprint => _space() is { } space ? space.Device.Fingerprint : "";

    public string DeviceName => _space() is { } space ? space.Device.Profile.DeviceName : "";

    /// <summary>Ce que l’espace est : normal, coffre ou compte santé.</summary>
    public SealedKind Kind { get; }

    /// <summary>
    /// Le coffre, et lui seul : un compte santé est scellé sans être un coffre.
    /// </summary>
    public bool IsSafe => Kind == SealedKind.Safe;

    /// <summary>
    /// Coffre ou compte santé : mêmes utilisateurs, même clé, sa propre
    /// clé de secours, son propre vocabulaire, et les contrôles qui ne peuvent
    /// pas survenir dans un compte normal.
    /// </summary>
    public bool IsSealed => Kind != SealedKind.None;

    private readonly Func<Workspace?> _space;

    /// <summary>
    /// Dans une version du store, seul le coffre crée son espace ici.
    /// </summary>
    public bool CanCreateHousehold => !Platform.Store || IsSafe;
    private Workspace? _listened;
    private int _loads;
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private bool isAlone;
    [ObservableProperty] private bool isWaiting;
    [ObservableProperty] private bool isDeclined;
    [ObservableProperty] private bool isMember;
    [ObservableProperty] private bool isOwner;
    [ObservableProperty] private string sharedFolder = "";
    [ObservableProperty] private string yourName = "";
    [ObservableProperty] private string ownerFingerprint = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private string syncText = "";
    /// <summary>Défaut de lecture du dépôt des demandes.</summary>
    [ObservableProperty] private string requestsProblem = "";

    public ObservableCollection<MemberLine> Members { get; } = [];
    public ObservableCollection<RequestLine> Requests { get; } = [];
    public IReadOnlyList<MemberChoice> MemberChoices { get; private set; } = [];

    /// <summary>
    /// Le chargement en cours, attendable. La vue d’accueil s’en sert pour ne
    /// pas passer à l’action qui suit avant de savoir l’état des espaces
    /// partagés.
    /// </summary>
    public Task Loaded { get; private set; } = Task.CompletedTask;

    /// <summary>La dernière copie offerte connue, gardée si la relecture échoue.</summary>
    private OfferedCopy? _copy;

    [ObservableProperty] private bool canOfferCopy;
    [ObservableProperty] private string ownCopyText = "";
    [ObservableProperty] private bool showTakeCopy;
    [ObservableProperty] private string takeCopyText = "";
    [ObservableProperty] private bool wantsCopy;
    /// <summary>Avant d’écraser — le geste irréversible le plus destructif.</summary>
    [ObservableProperty] private bool isConfirmingTake;
    /// <summary>Pendant qu’une copie est offerte ou prise.</summary>
    [ObservableProperty] private bool isCopying;

    [ObservableProperty] private bool canRetakeCopy;
    [ObservableProperty] private string retakeCopyText = "";

    [ObservableProperty] private bool isEncrypted;
    [ObservableProperty] private string encryptionText = "";
    [ObservableProperty] private string withoutKeyText = "";
    [ObservableProperty] private bool canEncrypt;
    [ObservableProperty] private bool canStopEncrypting;
    [ObservableProperty] private bool isConfirmingStop;

    public bool EncryptionUnsupported => !SpaceCrypto.IsSupported;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingRecoveryCode))]
    private string recoveryCodeShown = "";

    public bool IsShowingRecoveryCode => RecoveryCodeShown.Length > 0;

    [ObservableProperty] private string recoveryText = "";
    [ObservableProperty] private bool canMakeRecoveryCode;

    public string RecoveryExplain => Kind == SealedKind.Health
        ? Loc.T("health.recovery.explain")
        : Loc.T("safe.recovery.explain");

    /// <summary>Appelé après chaque changement qui touche l’espace, pour
    /// rafraîchir la fenêtre sans connaître le VM parent.</summary>
    public event Action? HouseholdChanged;

    /// <summary>Levé quand un espace scellé vient d’être créé.</summary>
    public event Action? Made;

    public void Load()
    {
        Workspace? space = _space();
        if (space is null) return;

        using (UiStalls.Busy("devices", Path.GetFileName(space.Folder)))
        {
        if (!ReferenceEquals(_listened, space))
        {
            _listened = space;
            // Subscribe only once per workspace: Load runs again on every sync, and each pass
            // would otherwise add another handler. The handler is posted to the UI thread because
            // Synced may be raised elsewhere. It reloads only if this workspace is still the
            // current one, so a workspace that has been switched away from cannot refresh this
            // view.
            space.Sync.Synced += _ => Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(_space(), space)) Load();
            });
        }

        OnPropertyChanged(nameof(Fingerprint));
        OnPropertyChanged(nameof(DeviceName));

        DeviceSession device = Space.Device;
        DeviceStatus status = device.Status;
        StatusText = Loc.T($"status.{status}");
        IsAlone = status == DeviceStatus.Alone;
        IsWaiting = status == DeviceStatus.Waiting;
        // Any status other than Alone or Waiting counts as a member, the owner included.
        IsMember = !IsAlone && !IsWaiting;
        IsOwner = status == DeviceStatus.Owner;
        if (device.Profile.SharedFolder is { } shared) SharedFolder = shared;

        // Members are always cleared, but they are refilled only for a member device. A device
        // that is alone or waiting shows an empty list.
        Members.Clear();
        Household? trusted = device.Trust?.Trusted;
        if (trusted is { } && IsMember)
        {
            foreach (Member member in trusted.Members)
                Members.Add(new MemberLine(
                    member.Id, member.Name, member.Role,
                    IsOwner,
                    [.. member.Devices.Select(d =>
                    {
                        bool thisOne = d.Id == device.Key.DeviceId;
                        return new DeviceLine(
                            d.Id,
                            thisOne ? $"{d.Name} ({Loc.T("devices.thisOne")})" : d.Name,
                            DeviceKey.FingerprintOf(d.PublicKey),
                            thisOne,
                            IsOwner && !thisOne,
                            remove: new RelayCommand(() => Remove(d.Id)),
                            memberRole: member.Role,
                            role: Household.Lower(member.Role, d.Role),
                            canChange: IsOwner,
                            change: role => SetDeviceRole(d.Id, role, member.Role));
                    })],
                    role => SetMemberRole(member.Id, role)));
            List<MemberChoice> choices = [.. trusted.Members.Select(m => new MemberChoice(m.Id, m.Name))];
            // The choice with a null id stands for "new member". ApproveAsync then derives an id
            // from the typed name instead of looking one up.
            choices.Add(new MemberChoice(null, Loc.T("devices.newMember")));
            MemberChoices = choices;
        }

        // Every Load gets its own number. LoadFolderAsync and LoadCopyAsync drop their results
        // when a newer Load has started since, so a slow folder read cannot overwrite fresher
        // lists.
        int load = ++_loads;
        Task folder = LoadFolderAsync(load);
        // If the previous load is still running, Loaded waits for both loads. Anyone awaiting
        // Loaded then sees the folder state only after every pending read has finished.
        Loaded = Loaded.IsCompleted ? folder : Task.WhenAll(Loaded, folder);
        LoadEncryption();

        SyncService sync = Space.Sync;
        if (sync.LastError is { } error)
            SyncText = Loc.T("error.Unexpected", error.Message);
        else if (sync.LastReport is not { } report)
            SyncText = Loc.T("devices.never");
        else
        {
            string text = Loc.T("devices.lastSync",
                sync.LastSync!.Value.LocalDateTime, report.Applied, report.Refused, report.Conflicts, report.Waiting);

            // Une liste d’appareils refusée entière est bruyante D’EXPRÈS :
            // les compteurs ci-dessus restent à zéro, comme si tout s’était
            // passé, alors que rien d’autre n’est entré dans l’espace.
            if (report.MemberListRefusal is { } refusal)
                text += "\n" + Loc.T("devices.memberListRejected",
                    Loc.T($"memberList.{refusal}"));

            SyncText = text;
        }

        } // fin du grand busy
    }

    /// <summary>État du chiffrement, depuis l’espace : allumé, éteint,
    /// ou éteint avec des clés qui restent.</summary>
    private void LoadEncryption()
    {
        DeviceSession device = Space.Device;
        SpaceEncryption? encryption = device.Trust?.Trusted.Encryption;
        IsEncrypted = encryption?.On == true;

        IReadOnlyList<string> withoutKey;
        if (encryption is { On: true })
            EncryptionText = Loc.T("encryption.on", encryption.Current);
        else if (encryption?.Keys is { Count: > 0 })
            EncryptionText = Loc.T("encryption.offWithKeys");
        else
            EncryptionText = Loc.T("encryption.off");

        // Devices missing the key are only looked up while encryption is on. When it is off, the
        // list is empty and the text disappears.
        withoutKey = IsEncrypted ? device.DevicesWithoutKey() : [];
        WithoutKeyText = withoutKey.Count > 0
            ? Loc.T("encryption.withoutKey", string.Join(", ", withoutKey))
            : "";

        CanEncrypt = IsOwner && !IsEncrypted && SpaceCrypto.IsSupported;
        CanStopEncrypting = IsOwner && IsEncrypted && !IsSealed; // le coffre n’en démonte jamais
        RecoveryText = Kind == SealedKind.Health
            ? device.HasRecovery ? Loc.T("health.recovery.present") : Loc.T("health.recovery.missing")
            : device.HasRecovery ? Loc.T("safe.recovery.present") : Loc.T("safe.recovery.missing");
        // A recovery code can be made only by the owner of a sealed space whose encryption is on.
        CanMakeRecoveryCode = IsSealed && IsOwner && IsEncrypted;

        // Un geste qu’on ne peut pas faire reste clos : un drapeau traînant
        // d’avant le chiffrement ne doit pas rouvrir le bloc rouge.
        if (!CanStopEncrypting) IsConfirmingStop = false;
    }

    /// <summary>Démarrer le chiffrement, puis offrir une copie.</summary>
    [RelayCommand]
    private async Task EncryptAsync()
    {
        // Run swallows known errors, so this flag is the only sign that SetEncryption succeeded. A
        // copy is offered only after encryption has actually started.
        bool done = false;
        Run(() =>
        {
            Space.Device.SetEncryption(true);
            done = true;
        });
        if (done) await OfferAsync(Loc.T("encryption.started"));
    }

    /// <summary>Demander confirmation avant d’arrêter le chiffrement, ou y renoncer.</summary>
    [RelayCommand] private void AskStopEncrypting() => IsConfirmingStop = true;
    [RelayCommand] private void CancelStopEncrypting() => IsConfirmingStop = false;

    [RelayCommand]
    private void StopEncrypting()
    {
        IsConfirmingStop = false;
        Run(() => Space.Device.SetEncryption(false));
    }

    /// <summary>Ce qui relève du dossier, lu hors de l’UI : le déclin et la
    /// file des demandes.</summary>
    private async Task LoadFolderAsync(int load)
    {
        DeviceSession device = Space.Device;

        // Copy these flags before the await. The background read must use the status seen by this
        // Load, not whatever a later Load has set in the meantime.
        bool waiting = IsWaiting;
        bool owner = IsOwner;
        (bool declined, IReadOnlyList<JoinRequest>? requests) = await Task.Run(() =>
            (waiting && Declined(device),
            owner ? JoinRequestsFolder.Read(device) : []));

        // Une charge plus récente a pris le relais : rien à ajouter.
        if (load != _loads) return;

        IsDeclined = declined;

        Requests.Clear();
        // The folder read returns null when the request folder could not be read. An empty list
        // means there are no requests. A non-owner never reads the folder, so it never sees the
        // problem text.
        RequestsProblem = owner && requests is null ? Loc.T("devices.pendingUnreadable") : "";
        foreach (JoinRequest request in requests ?? [])
            Requests.Add(new RequestLine(request, this) { Member = MemberChoices.FirstOrDefault() });

        await LoadCopyAsync(load);
    }

    /// <summary>L’appareil décliné.</summary>
    private static bool Declined(DeviceSession device)
    {
        try
        {
            return device.IsDeclined;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On n’en fait pas SyncProblem : cette ligne-là (SyncText) sert à
            // l’état des échanges, pas au déclin — on le trace seulement.
            Problems.Log(ex);
            return false;
        }
    }

    /// <summary>Shows the copy state this Load read; dropped when a newer Load has started since.</summary>
    private async Task LoadCopyAsync(int load)
    {
        (CopyManifest? Own, OfferedCopy? Offered, bool Needs) state;
        try
        {
            state = await Task.Run(ReadCopyStateAsync);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Problems.Log(ex);
            return;
        }
        if (load != _loads) return;
        _copy = state.Offered ?? _copy;
        CanOfferCopy = Space.Device.Status is DeviceStatus.Owner or DeviceStatus.Editor;
        OwnCopyText = state.Own is null ? "" : Loc.T("devices.copy.offered");
        WantsCopy = state.Needs;
        TakeCopyText = state.Offered is null ? "" : Loc.T("devices.copy.offeredFor", state.Offered.DeviceName);
        ShowTakeCopy = state.Needs && state.Offered is not null;
        CanRetakeCopy = !state.Needs && state.Offered is not null;
        RetakeCopyText = TakeCopyText;
    }

    /// <summary>L’état des copies, lu en une fois : la mienne, celle offerte,
    /// et si j’en ai besoin.</summary>
    private async Task<(CopyManifest? Own, OfferedCopy? Offered, bool Needs)> ReadCopyStateAsync()
    {
        CopyManifest? own = Space.OwnCopy();
        OfferedCopy? offered = Space.CopyOnOffer();
        bool needs = await Space.NeedsCopyAsync();
        return (own, offered, needs);
    }

    [RelayCommand]
    async Task OfferCopyAsync()
    {
        Message = "";
        await OfferAsync(Loc.T("devices.copy.offered"));
    }

    /// <summary>
    /// Offre la copie de cet appareil, dit <paramref name="done"/> si elle est
    /// partie, puis relit l’état des copies.
    /// </summary>
    private async Task OfferAsync(string done)
    {
        IsCopying = true;
        try
        {
            // A null result means nothing was offered. In that case no success text is shown, and
            // any earlier message is kept.
            if (await Space.OfferCopyAsync() is not null) Message = done;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            Message = Loc.T("devices.copy.offerFailed", ex.Message);
        }
        finally
        {
            IsCopying = false;
        }

        // The copy state is reloaded under the current load number. It is dropped if a Load starts
        // meanwhile, because that Load reads the copy state itself.
        await LoadCopyAsync(_loads);
    }

    /// <summary>
    /// Demander confirmation avant de remplacer la base par la copie offerte.
    /// </summary>
    [RelayCommand]
    private void AskTakeCopy()
    {
        IsConfirmingTake = true;
        Message = "";
    }

    [RelayCommand] private void CancelTakeCopy() => IsConfirmingTake = false;

    [RelayCommand]
    private async Task TakeCopyAsync()
    {
        IsConfirmingTake = false;
        try
        {
            // La lecture du dépôt se fait hors du fil de l’UI.
            _copy = await Task.Run(Space.CopyOnOffer) ?? _copy;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Échec de lecture du dépôt : consigné, la copie connue reste.
            Problems.Log(ex);
        }
        // If the fresh read fails or finds nothing, the copy last known is used. If no copy has
        // ever been seen, there is nothing to take.
        if (_copy is not { } copy) return;
        // La copie n’est pas encore sur ce disque : on la fait venir.
        if (!copy.Arrived)
        {
            // If the file is not on disk yet, ask the platform to fetch it and stop here. The user
            // takes the copy again once it has arrived.
            Platform.Folders?.Fetch(copy.File);
            Message = Loc.T("devices.copy.arriving", copy.DeviceName);
            return;
        }

        IsCopying = true; // le disque peut râler en plein remplacement
        try
        {
            await BackupService.Instance.TakeCopyAsync(Space, copy);
            Message = Loc.T("devices.copy.taken", copy.DeviceName);
        }
        catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException or SqliteException)
        {
            // On failure, stop before syncing or reloading. The base may not be in the state a
            // sync expects.
            Message = Loc.T("devices.copy.refused", ex.Message);
            IsCopying = false;
            return;
        }

        // Sync before Load, so the view reflects the replaced base after the replacement has gone
        // out.
        await Space.Sync.SyncAsync();
        IsCopying = false;
        Load();

        HouseholdChanged?.Invoke();
    }

    [RelayCommand]
    private async Task ChooseFolderAsync()
    {
        if (FolderPicker is null) return;
        string? folder = await FolderPicker.PickFolderAsync(Loc.T("devices.sharedFolder"));
        // Cancelling the picker leaves the current folder unchanged.
        if (folder is not null) SharedFolder = folder;
    }

    /// <summary>Créer l’espace partagé ; un espace scellé reçoit aussi son code de secours.</summary>
    [RelayCommand]
    private async Task CreateHouseholdAsync()
    {
        if (!CanCreateHousehold) return;
        string code = "";
        Run(() =>
        {
            string name = YourName.Trim();
            if (IsSealed)
                code = SealedSpace.MakeHousehold(Space, SharedFolder.Trim(), MemberId(name), name);
            else
                Space.Device.CreateHousehold(SharedFolder.Trim(), MemberId(name), name);
        });
        // An empty code means the space is not sealed, or the creation failed inside Run. Neither
        // case has a code to show or an encrypted copy to push.
        if (code.Length == 0) return;

        // Le code s’affiche AVANT la poussée : il doit être noté quoi qu’il
        // arrive après — c’est lui qui donne accès à l’espace sur un appareil
        // neuf.
        RecoveryCodeShown = code;
        await OfferAsync(Loc.T("encryption.started")); // la copie part chiffrée
        Made?.Invoke();
    }

    [ObservableProperty] private string moveMessage = "";

    [RelayCommand]
    private async Task RelocateAsync()
    {
        if (FolderPicker is null) return;

        string? picked = await FolderPicker.PickFolderAsync(Loc.T("devices.move.picker"));
        // Cancelling the picker leaves everything as it was, without clearing the earlier move
        // message.
        if (picked is null) return;

        string folder = picked;

        // Jusqu’où les écritures de cet appareil ont été vues : le
        // déménagement l’emporte.
        long written;
        // Read the highest sequence number of this device's own writes that has been seen.
        // Relocate receives it as the point from which the new folder continues. With no row, it
        // starts from 0.
        await using (TrailDb database = Space.OpenDb())
        {
            string me = Space.Device.Key.DeviceId;
            SeenRow? seen = await database.Seen.AsNoTracking().FirstOrDefaultAsync(s => s.Device == me);
            written = seen?.Seq ?? 0;
        }
        // Compare the folder before and after. Relocate reports a refusal only through Message.
        string? previous = Space.Device.Profile.SharedFolder;

        MoveMessage = "";

        Run(() => Space.Device.Relocate(folder, written));

        // Three outcomes of Relocate. If the folder changed, the move is done. If the folder is
        // unchanged and there is no error, the same folder was renewed. If there is an error, Run
        // left its reason in Message.
        if (!string.Equals(Space.Device.Profile.SharedFolder, previous, StringComparison.Ordinal))
        {
            Message = Loc.T("devices.move.done", folder);
            MoveMessage = Message;
            await Space.Sync.SyncAsync();
            HouseholdChanged?.Invoke();
        }
        else if (Message.Length == 0)
        {
            // The same folder was kept. A sync starts now, so other devices see the renewal
            // without waiting.
            MoveMessage = Loc.T("devices.move.renewed");
            // Partir maintenant au lieu d’attendre la prochaine vérification.
            await Space.Sync.SyncAsync();
            Load();
        }
        else
        {
            MoveMessage = Message; // le refus dit POURQUOI, pas un défaut générique
            Problems.Log(new IOException($"{Loc.T("devices.move.title")}: {folder}: {MoveMessage}"));
        }
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // Load after the sync, so the last report and error are shown.
        await Space.Sync.SyncAsync();
        Load();
    }

    /// <summary>Bouton de l’attente.</summary>
    [RelayCommand]
    private void AskAgain()
        => Run(() => Space.Device.AskAgain(DateTimeOffset.Now));  // ICI seulement, jamais au rafraîchissement périodique

    /// <summary>Retirer sa demande en attente.</summary>
    [RelayCommand]
    private void WithdrawRequest() => Run(() => Space.Device.WithdrawRequest());

    /// <summary>Le rôle que quelqu’un tient — <c>null</c> s’il ne siège plus.</summary>
    internal MemberRole? MemberRoleOf(string memberId)
        => Space.Device.Trust?.Trusted.Find(memberId)?.Role;

    // ---- les rôles --------------------------------------------------

    /// <summary>
    /// Un appareil peut RESTER lecteur là où sa personne est écrivain (un
    /// remplaçant prêté, un écran qu’on donne aux enfants) : un niveau ne vaut
    /// que crans plus bas que le sien (<see cref="Household.Lower"/>). Mettre
    /// la valeur de la personne efface ce qu’on avait baissé — le geste est
    /// celui d’«&#160;être comme ma personne&#160;».
    /// </summary>
    private void SetDeviceRole(string deviceId, MemberRole role, MemberRole memberRole)
    {
        // Post, pas Invoke : le geste vient d’un RadioButton qui achève ses
        // écritures de liaison quand on le coche — reconstruire les lignes
        // pendant qu’il s’écrit lui-même jette Avalonia.
        Post(() => Run(() => Space.Device.SetDeviceRole(deviceId, role == memberRole ? null : role)));
    }

    /// <summary>
    /// Posted for the same reason as SetDeviceRole: the gesture comes from a RadioButton that is
    /// still writing its binding.
    /// </summary>
    private void SetMemberRole(string memberId, MemberRole role)
        => Post(() => Run(() => Space.Device.SetMemberRole(memberId, role)));

    private static void Post(Action action)
    {
        // Sous dotnet test, «&#160;UIThread.CheckAccess&#160;» passe (le thread
        // du test répond comme un UI thread sous Avalonia 12) mais
        // Dispatcher.Post, lui, exige une boucle Avalonia démarrée. Sans
        // boucle (= pas d’UI), le Post immédiat.
        if (Dispatcher.UIThread.CheckAccess() && Avalonia.Application.Current is { })
            Dispatcher.UIThread.Post(action);
        else
            action();
    }

    [RelayCommand]
    private void Join()
    {
        string folder = SharedFolder.Trim();
        // Ask the platform to download the shared folder before joining. It returns how many files
        // are still arriving, and 0 when there is no platform folder service or no folder was
        // given.
        int downloading = folder.Length > 0 ? Platform.Folders?.Download(folder) ?? 0 : 0;
        Run(() => Space.Device.RequestJoin(folder, OwnerFingerprint, DateTimeOffset.Now));
        // The download note matters only if the join left the device alone. Files still coming in
        // can explain why there is nothing to join yet.
        if (downloading > 0 && Space.Device.Status == DeviceStatus.Alone)
            Message = Loc.T("devices.downloading");
    }

    /// <summary>Bouton de l’attente.</summary>
    [RelayCommand]
    private void Check() => Run(() => Space.Device.Refresh());

    internal async Task ApproveAsync(RequestLine line)
    {
        Household? trusted = Space.Device.Trust?.Trusted;
        if (trusted is not null)
        {
            Member? chosen = line.Member?.Id is { } chosenId ? trusted.Find(chosenId) : null;
            // When joining an existing member, the device gets the lower of that member's role and
            // the level picked on the line. For a new member, the picked level is used, and Writer
            // when nothing was picked.
            MemberRole level = chosen is not null
                ? Household.Lower(chosen.Role, line.Role?.Role)
                : line.Role?.Role ?? MemberRole.Editor;
            // Count every device whose effective role is Writer or higher. The enum orders higher
            // rights first, so `<= Writer` covers both owners and writers. For example, devices at
            // Owner, Writer and Reader give 2.
            int writers = trusted.Members
                .SelectMany(member => member.Devices)
                .Count(device => trusted.RoleOf(device.Id) is { } role && role <= MemberRole.Editor);
            // The writer limit is checked only when the household is known. The new device counts
            // as a writer when its computed level is Writer or higher.
            if (!Licences.MayApprove(writers, level <= MemberRole.Editor))
            {
                // The message shows the licence's writer limit, or 0 when the licence sets none.
                Message = Loc.T("licence.writersFull", Licences.Current.Writers ?? 0);
                return;
            }
        }

        bool approved = false;
        Run(() =>
        {
            Member? existing = line.Member?.Id is { } memberId
                ? Space.Device.Trust!.Trusted.Find(memberId) : null;
            string name = existing?.Name ?? line.NewName.Trim();
            // Lu depuis L’APPROBATEUR, jamais depuis la demande : le
            // demandeur n’a rien à proposer sur son propre niveau.
            Space.Device.Approve(
                line.Request, line.Fingerprint,
                existing?.Id ?? MemberId(name), name,
                existing?.Role ?? line.Role?.Role ?? MemberRole.Editor, existing is not null ? line.Role?.Role : null);
            approved = true;
        });

        // La copie part tout de suite vers le nouvel appareil ; sans
        // approbation, rien à offrir.
        if (approved)
            await OfferAsync(Loc.T("devices.copy.offeredFor", line.DeviceName));
    }

    private void Remove(string deviceId) => Run(() => Space.Device.RemoveDevice(deviceId));

    internal void Decline(RequestLine line)
    {
        Run(() =>
        {
            Space.Device.Decline(line.Request);
            // The line is removed only if Decline did not throw. Load then rebuilds the list from
            // the folder anyway.
            Requests.Remove(line);
        });
    }

    /// <summary>
    /// Le pseudonyme d’un membre nouveau (<c>alice</c> dans <c>fam_alice.*</c>)
    /// se dérive du nom, une seule fois : ensuite il est mémorisé.
    /// </summary>
    internal static string MemberId(string name)
    {
        // Decomposing first splits accented letters into a base letter and a mark. Only the ASCII
        // letters and digits are kept, in lower case. For example, "Élodie M." gives "elodiem". A
        // name with no such characters gives "member". Duplicates are not detected here.
        string id = new(name.Normalize(System.Text.NormalizationForm.FormD)
            .Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return id.Length > 0 ? id : "member";
    }

    /// <summary>Un nouveau code de secours pour l’espace scellé.</summary>
    [RelayCommand]
    private void NewRecoveryCode()
    {
        string code = "";
        Run(() => code = SealedSpace.Seal(Space));
        // If Seal fails, the code stays empty, and any code shown earlier is hidden rather than
        // left on screen.
        RecoveryCodeShown = code;
    }

    /// <summary>Le code est noté : on le cache.</summary>
    [RelayCommand] private void RecoveryCodeNoted() => RecoveryCodeShown = "";

    [RelayCommand]
    private async Task PrintRecoveryCodeAsync()
    {
        // Printing is possible only while a code is on screen. Once it has been marked as noted,
        // it can no longer be printed from here.
        if (RecoveryCodeShown.Length == 0 || FolderPicker is not { } picker)
            return;

        bool health = Kind == SealedKind.Health;
        byte[] pdf = health
            ? HealthRecoveryCodePdf(RecoveryCodeShown, Space.Device.Profile.SharedFolder)
            : RecoveryCodePdf(RecoveryCodeShown, Space.Device.Profile.SharedFolder);
        string? saved = await picker.SaveFileAsync(
            title: health ? Loc.T("health.print.title") : Loc.T("safe.print.title"),
            suggestedName: health ? Loc.T("health.print.file") : Loc.T("safe.print.file"),
            content: pdf,
            kind: SaveKind.Pdf);
        if (saved is not null)
            Message = Loc.T("safe.print.saved", saved);
    }

    public static byte[] RecoveryCodePdf(string code, string? sharedFolder)
        => Trail.Print.Sheets.RecoveryPdf.Pdf(new Trail.Print.Sheets.RecoverySheet(
            Loc.T("safe.print.title"),
            Loc.T("safe.print.made", Formats.Date(AppServices.Today)),
            [Loc.T("safe.print.copyHome"), Loc.T("safe.print.copyBank")],
            code,
            [Loc.T("safe.print.what"),
             Loc.T("safe.print.folder", sharedFolder ?? "?"),
             Loc.T("safe.print.how"),
             Loc.T("safe.print.valid")]),
            SheetFrames.Info(Loc.T("safe.print.title"), false));

    public static byte[] HealthRecoveryCodePdf(string code, string? sharedFolder)
        => Trail.Print.Sheets.RecoveryPdf.Pdf(new Trail.Print.Sheets.RecoverySheet(
            Loc.T("health.print.title"),
            Loc.T("safe.print.made", Formats.Date(AppServices.Today)),
            [Loc.T("safe.print.copyHome"), Loc.T("safe.print.copyBank")],
            code,
            [Loc.T("health.print.what"),
             Loc.T("safe.print.folder", sharedFolder ?? "?"),
             Loc.T("health.print.how"),
             Loc.T("safe.print.valid")]),
            SheetFrames.Info(Loc.T("health.print.title"), false));

    /// <summary>Exécute un geste de l’espace et rafraîchit ; les erreurs connues
    /// deviennent un message.</summary>
    private void Run(Action action)
    {
        // Message is cleared first, so any text present after the action is that action's error.
        // RelocateAsync and CreateHouseholdAsync rely on this. Load and HouseholdChanged still run
        // after a failure, so the screen always shows the state that was actually left behind.
        Message = "";
        try
        {
            action();
        }
        catch (HouseholdException ex)
        {
            Message = Loc.T($"error.{ex.Error}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Message = Loc.T("error.Unexpected", ex.Message);
        }
        Load();
        HouseholdChanged?.Invoke();
    }
}
