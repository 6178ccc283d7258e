namespace Trail.Engine.People;

// One vCard to write for a single contact, together with the memory of what that write published.
public sealed record CardWrite(string Id, PublishedCard Card);
