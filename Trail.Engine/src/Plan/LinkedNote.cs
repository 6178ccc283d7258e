using Trail.Engine.Seed;

namespace Trail.Engine.Plan;

/// <summary>A person or project a plan names, plus the note its link resolved to.
/// The note is null where the link was broken — the chart keeps the name written down
/// either way.</summary>
public record LinkedNote(string Title, NoteRef? Note);
