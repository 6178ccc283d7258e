using Trail.Sync;

namespace TrailApp.ViewModels;

/// <summary>A profile as the picker offers it — by id, with its name.</summary>
public record MemberChoice(string Id, string Label);

/// <summary>A role as the pickers offer it, with its label.</summary>
public record RoleChoice(MemberRole Role, string Label);
