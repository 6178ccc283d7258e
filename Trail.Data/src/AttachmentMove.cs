namespace Trail.Data;

/// <summary>What moving attachments did: how many files were moved, how many stood at the target already with the
/// same content, and the files kept where they were because a different file stands at the target.</summary>
public sealed record AttachmentMove(int Moved, int Same, IReadOnlyList<string> Kept);
