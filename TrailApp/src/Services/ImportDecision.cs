using Trail.Engine.People;

namespace TrailApp.Services;

/// What was said about one card in the screen — what arrived, and the card it is told about when
/// it is one this device has already had.
public sealed record ImportDecision(VCardEntry Card, ImportChoice Choice, Contact? Into,
    IReadOnlySet<string> TakeTheirs);
