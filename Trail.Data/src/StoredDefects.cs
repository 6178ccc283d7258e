using Trail.Engine.Business;

namespace Trail.Data;

// A defect together with its uid.
public sealed record StoredDefect(Guid Uid, Defect Defect);

// The stored defects, their comments by defect, and the lists they are read against.
public sealed record StoredDefects(
	IReadOnlyList<StoredDefect> Defects,
	IReadOnlyDictionary<Guid, IReadOnlyList<(Guid Uid, DefectComment Comment)>> Comments,
	BusinessListSet Lists)
{
	/// <summary>
	/// No defects, no comments and the default lists.
	/// </summary>
	public static readonly StoredDefects Empty = new([], new Dictionary<Guid, IReadOnlyList<(Guid, DefectComment)>>(), BusinessListSet.Defaults);

	/// <summary>
	/// A defect with no comments, or an unknown uid, gives an empty list, never null.
	/// </summary>
	public IReadOnlyList<(Guid Uid, DefectComment Comment)> Of(Guid defect) =>
		Comments.TryGetValue(defect, out var list) ? list : [];

	/// <summary>
	/// A defect counts as open unless its status is a finished one in the defect status list.
	/// </summary>
	public bool IsOpen(Defect defect) => !Lists["business.defectStatuses"].IsFinished(defect.Status);
}
