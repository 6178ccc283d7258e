namespace Trail.Print.Sheets;

/// <summary>How one row of the grid is set.</summary>
public enum BudgetRowKind
{
    /// <summary>The major heading: income, expenses, subscriptions.</summary>
    Section,

    /// <summary>A budget group, indented, with its target.</summary>
    Group,

    /// <summary>An account, indented, its spent and remainder figures only.</summary>
    Account,

    /// <summary>A section's surplus or deficit.</summary>
    Result,

    /// <summary>The surplus or deficit after the subscriptions are drawn.</summary>
    Net,
}
