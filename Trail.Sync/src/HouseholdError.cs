/*
 * The values carry no JSON name attributes and take plain ordinals in declaration order, so
 * NoHousehold is the default zero value.
 */
namespace Trail.Sync;

// Why a household change was refused — the shell shows a fitting message for
// each.
public enum HouseholdError
{
	NoHousehold,
	AlreadyHousehold,
	WrongOwner,
	FingerprintMismatch,
	NotOwner,
	AlreadyMember,
	NotAllowed,
	NotThisHousehold,
	FolderBehind,
	NoOwnerLeft,
	NoSpaceKey,
	DevicesWithoutKey,
	EncryptionUnsupported,
	FolderAway,
	ReadOnly,
	NotEncrypted,
	NotAMember,
}
