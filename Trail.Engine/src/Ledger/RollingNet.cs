namespace Trail.Engine.Ledger;

/// <summary>
/// The net worth of the element — assets minus liabilities — walked month by month.
/// </summary>
/// <param name="Opening">Start-of-year amount.</param>
/// <param name="Months">Monthly closing amounts.</param>
/// <param name="Measured">True where the month was measured.</param>
public sealed record RollingNet(decimal Opening, IReadOnlyList<decimal> Months, IReadOnlyList<bool> Measured);
