namespace Trail.Engine.Ledger;

/// <summary>
/// Being a record, two lines compare equal only when Overrides is the same dictionary instance,
/// since dictionaries do not compare by content.
/// </summary>
public sealed record RetirementLine
{
    public Guid Id { get; init; }
    public RetirementLineKind Kind { get; init; }
    public int? Person { get; init; }
    public string Group { get; init; } = "";
    public string Title { get; init; } = "";
    public decimal Amount { get; init; }
    /// <summary>
    /// A line that sets no rhythm is Annual.
    /// </summary>
    public RetirementRhythm Rhythm { get; init; } = RetirementRhythm.Annual;
    public bool Thirteenth { get; init; }
    /// <summary>
    /// Each of the four period bounds is nullable and can be left unset independently of the
    /// others.
    /// </summary>
    public int? FromYear { get; init; }
    public int? FromMonth { get; init; }
    public int? ToYear { get; init; }
    public int? ToMonth { get; init; }
    public decimal Change { get; init; }
    /// <summary>
    /// Each new line gets its own empty dictionary, so Overrides is never null unless set so.
    /// </summary>
    public IReadOnlyDictionary<int, decimal> Overrides { get; init; } = new Dictionary<int, decimal>();
    public RetirementWealthGroup? Into { get; init; }
    public RetirementWealthGroup? From { get; init; }
    public Guid? Mortgage { get; init; }
    public bool Converts { get; init; }
    public decimal? Converted { get; init; }
    public string Note { get; init; } = "";
    public double Order { get; init; } = 1.0;
}

/// <summary>
/// Record equality compares Lines and Years by reference, not element by element.
/// </summary>
public sealed record RetirementRow(
    RetirementBlock Block,
    RetirementLineKind Kind,
    int? Person,
    string Group,
    string Title,
    IReadOnlyList<RetirementLine> Lines,
    IReadOnlyList<decimal> Years,
    bool GroupMissing);
