namespace Trail.Print.Sheets;

/// <summary>A cabin picture: the file to resolve, and the visible label it is captioned with.</summary>
public sealed record ProspectPicture(string File, string Caption);

/// <summary>One cabin prospect: name, description and an optional picture.</summary>
public sealed record ProspectCabin(string Name, string Description, ProspectPicture? Picture);
