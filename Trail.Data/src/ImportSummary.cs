namespace Trail.Data;

/// <summary>Counts of what an import wrote.</summary>
public record ImportSummary(int Notes, int Records, int Accounts, int Postings, int Trips)
{
    /// <summary>
    /// Food lines the import recorded as day entries. Added off to one side
    /// of the positional record.
    /// </summary>
    public int Lines { get; init; }

    /// <summary>Financial periods the import opened. Added off to one side
    /// like <see cref="Lines"/>.</summary>
    public int Periods { get; init; }

    /// <summary>Open tasks the import wrote. Counted off to one side like
    /// <see cref="Lines"/> and <see cref="Periods"/>.</summary>
    public int Tasks { get; init; }

    /// <summary>Contacts the import wrote. Off to one side like
    /// <see cref="Tasks"/>.</summary>
    public int Contacts { get; init; }
}
