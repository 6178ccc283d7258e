namespace Trail.Print.Sheets;

/// <summary>How one row of a retirement grid is set.</summary>
public enum RetirementSheetRowKind
{
    /// <summary>A major section, the years running across it.</summary>
    Section,

    /// <summary>An income or expense row whose year columns are split.</summary>
    Row,

    /// <summary>The part of a split row that comes from one source.</summary>
    Part,

    /// <summary>A sub-section's annual total.</summary>
    Total,

    /// <summary>A section's surplus or deficit.</summary>
    Result,
}
