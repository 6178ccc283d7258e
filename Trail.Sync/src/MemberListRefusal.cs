/*
 * Three reasons a member list can be refused; SameVersion is the default zero value.
 */
namespace Trail.Sync;

public enum MemberListRefusal
{
	SameVersion,
	NotSignedByOwner,
	NoOwner,
}
