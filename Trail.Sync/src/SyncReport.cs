namespace Trail.Sync;

/// <summary>
/// What one reading came to: changes applied, refused, lost to a rival
/// edit, and still waiting.
/// </summary>
public record SyncReport(int Applied, int Refused, int Conflicts, int Waiting)
{
    /// <summary>
    /// Both of these are optional values, set with init alongside the four counts.
    /// </summary>
    public string MemberListRejected { get; init; }

    public MemberListRefusal? MemberListRefusal { get; init; }
}
