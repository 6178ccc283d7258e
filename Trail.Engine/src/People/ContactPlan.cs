using System.Collections.Generic;
using System.Linq;

namespace Trail.Engine.People;

// One contact on the phone together with the decision reached about it.  `Id` is the address book unique ID, `Phone` is
// what the phone holds now, `Ours` is the contact we would have written, `Wanted` is what we believe is published,
// `Merge` is the decision itself, and `Linking` is true when the record was matched without a remembered ID.
public sealed record HeldCard(
	string Key,
	string Id,
	VCardEntry Phone,
	Contact Ours,
	PublishedCard Wanted,
	ImportMerge Merge,
	bool Linking
);

/// <summary>
/// The plan for one synchronisation pass: what to write, unmark, hold back for merging, remove, and
/// which published cards and memories to drop.
/// </summary>
public sealed record ContactPlan(
	IReadOnlyList<CardWrite> Write,
	IReadOnlyList<string> Unmark,
	IReadOnlyList<HeldCard> Held,
	IReadOnlyList<PublishedCard> Deleted,
	IReadOnlyList<string> Forget,
	// The unique IDs of cards to be removed from the address book.
	IReadOnlyList<string> Remove
) {
	/// <summary>
	/// Held, Deleted and Forget are ignored here, so a plan holding only those still counts as
	/// empty.
	/// </summary>
	public bool IsEmpty =>
		Write.Count == 0 && Unmark.Count == 0 && Remove.Count == 0;
}
