using Trail.Data;
using Trail.Engine.Tickets;

namespace Trail.Sync;

/// <summary>How an import went, counted per record.</summary>
public sealed record SupportImportResult(int TicketsAdded, int TicketsChanged, int TicketsKept,
    int DefectsAdded, int DefectsChanged, int DefectsKept, int CommentsAdded, int CommentsChanged, int LeftOut,
    IReadOnlyList<SupportSkip> Unplaced);
