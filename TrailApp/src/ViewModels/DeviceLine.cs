using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>A device of a person — a chip of the overview card, with its own role selector.</summary>
public partial class DeviceLine : ObservableObject
{
    private readonly Action<MemberRole>? _change;

    public DeviceLine(string id, string name, string? fingerprint, bool isThis, bool canRemove,
        IRelayCommand remove, MemberRole memberRole, MemberRole role, bool canChange,
        Action<MemberRole>? change)
    {
        Id = id;
        Name = name;
        Fingerprint = fingerprint;
        IsThis = isThis;
        CanRemove = canRemove;
        Remove = remove;

        // No lower than the profile the device belongs to.
        Roles = [.. DevicesViewModel.RoleChoices.Where(c => c.Role >= memberRole)];
        // The device's own role is shown only where it differs from its profile's.
        OwnRole = role == memberRole ? null : Loc.T($"role.{role}");
        // A single remaining role leaves nothing to pick, so the selector is disabled.
        CanChange = canChange && Roles.Count > 1;
        // Throws when the device's role is below its profile's, since that role was filtered out.
        Choice = Roles.Single(c => c.Role == role);
        // Set after Choice, so the initial choice is not reported as a change.
        _change = change;
    }


    public string Id { get; }
    public string Name { get; }
    public string? Fingerprint { get; }
    public bool IsThis { get; }
    public bool CanRemove { get; }
    public IRelayCommand Remove { get; }
    public IReadOnlyList<RoleChoice> Roles { get; }


    /// <summary>The role the device itself states — null when the profile sits at its level.</summary>
    public string? OwnRole { get; }

    /// <summary>The chip shows its own role as text, since it has no selector for it.</summary>
    public bool HasOwnRole => OwnRole is not null && !CanChange;

    public bool CanChange { get; }

    [ObservableProperty]
    private RoleChoice? choice;


    partial void OnChoiceChanged(RoleChoice? oldValue, RoleChoice? newValue)
    {
        // Only a change between two set roles reaches the callback.
        if (oldValue is null || newValue is null || oldValue.Role == newValue.Role) return;
        _change?.Invoke(newValue.Role);
    }
}
