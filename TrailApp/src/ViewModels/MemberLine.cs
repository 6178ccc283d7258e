using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>A profile that is <i>talked about</i>, person (<see cref="Id"/> null) included —
/// one of the rows of the overview card.</summary>
public partial class MemberLine : ObservableObject
{
    private readonly Action<MemberRole>? _change;

    public MemberLine(string? id, string name, MemberRole role, bool canChange,
        IReadOnlyList<DeviceLine> devices, Action<MemberRole>? change)
    {
        Id = id;
        Name = name;
        Role = Loc.T($"role.{role}");
        CanChange = canChange;
        Devices = devices;
        // Throws unless exactly one entry of RoleChoices carries this role.
        Choice = DevicesViewModel.RoleChoices.Single(c => c.Role == role);
        // Set after Choice, so the first assignment never reaches the callback.
        _change = change;
    }


    /// <summary>null — the row stands for the person, not for a profile.</summary>
    public string? Id { get; }

    public string Name { get; }
    public string Role { get; }
    public bool CanChange { get; }
    public IReadOnlyList<DeviceLine> Devices { get; }
    public IReadOnlyList<RoleChoice> Roles => DevicesViewModel.RoleChoices;


    /// <summary>The profile's role — changing it hands the new role to the callback.</summary>
    [ObservableProperty]
    private RoleChoice? choice;


    partial void OnChoiceChanged(RoleChoice? oldValue, RoleChoice? newValue)
    {
        // Fires only on a real change between two set choices: the initial set from null and a
        // reset to null stay silent.
        if (oldValue is null || newValue is null || oldValue.Role == newValue.Role) return;
        _change?.Invoke(newValue.Role);
    }
}
