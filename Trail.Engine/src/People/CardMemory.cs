namespace Trail.Engine.People;

// Where a phone contact came from: the vCard it was last sent as, and the contact we meant to send.  `Photo` records what
// the vCard held for the photo, if anything.
public sealed record CardMemory(string Source, string Device, string? Photo = null);
