using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>A waiting join request, with the host's choice of the profile and role it is given.</summary>
public partial class RequestLine : ObservableObject
{
    private readonly DevicesViewModel owner;

    public RequestLine(JoinRequest request, DevicesViewModel owner)
    {
        this.owner = owner;
        Request = request;
        NewName = "";
    }


    public JoinRequest Request { get; }
    public string DeviceName => Request.DeviceName;
    public string Fingerprint => Request.Fingerprint;


    /// <summary>The profiles the host may give the request to.</summary>
    public IReadOnlyList<MemberChoice> Choices => owner.MemberChoices;


    /// <summary>According to the profile the request would lead to.</summary>
    public IReadOnlyList<RoleChoice> Roles
    {
        get
        {
            var memberRole = MemberRoleOf(Member);
            // A new member (no id) may take any role.
            if (memberRole is null) return DevicesViewModel.RoleChoices;

            var choices = new List<RoleChoice>();
            // Same floor as a device chip: no role below the chosen profile's.
            choices.AddRange(DevicesViewModel.RoleChoices.Where(c => c.Role >= memberRole));
            return choices;
        }
    }


    /// <summary>
    /// Roles and RoleLabel depend on Member, so they are refreshed with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNewMember), nameof(Roles), nameof(RoleLabel))]
    private MemberChoice? member;

    /// <summary>For a new member — its name.</summary>
    [ObservableProperty]
    private string newName;

    [ObservableProperty]
    private RoleChoice? role;


    /// <summary>
    /// A null member and a choice without id both mean a new profile.
    /// </summary>
    public bool IsNewMember => Member?.Id is null;


    public string RoleLabel => IsNewMember ? Loc.T("devices.role") : Loc.T("devices.deviceRole");


    private MemberRole? MemberRoleOf(MemberChoice? member)
    {
        var id = member?.Id;
        return id is null ? null : owner.MemberRoleOf(id);
    }


    partial void OnMemberChanged(MemberChoice? value)
    {
        // Falls back to MemberRole.Editor when no existing profile is chosen.
        var memberRole = MemberRoleOf(value) ?? MemberRole.Editor;
        // Null when the fallback role is not among the offered roles, leaving the role unpicked.
        Role = Roles.FirstOrDefault(c => c.Role == memberRole);
    }


    [RelayCommand]
    private Task Approve() => owner.ApproveAsync(this);


    [RelayCommand]
    private void Decline() => owner.Decline(this);
}
