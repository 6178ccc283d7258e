using System.Collections.Generic;
using System.IO;

namespace Trail.Engine.Ledger;

// One account's row: forecast and approved-plan amounts per month, their totals,
// the forecast-vs-plan variance, and the InTotal and Budgeted flags.
public sealed record RollingAccount(
    Account Account,
    IReadOnlyList<decimal> Forecast,
    IReadOnlyList<decimal> Plan,
    decimal ForecastTotal,
    decimal PlanTotal,
    decimal Variance,
    bool InTotal,
    bool Budgeted);

/// <summary>
/// One node in the nested account grouping: its own accounts, child groups, and forecast and plan
/// amounts per month with their totals and variance. Missing is a count whose meaning the record
/// does not define.
/// </summary>
public sealed record RollingGroup(string Name, string Path, IReadOnlyList<RollingAccount> Accounts, IReadOnlyList<RollingGroup> Children, IReadOnlyList<decimal> Forecast, IReadOnlyList<decimal> Plan, decimal ForecastTotal, decimal PlanTotal, decimal Variance, int Missing);

/// <summary>
/// Balance-sheet row: an opening balance followed by one value per month.
/// </summary>
public sealed record RollingBalanceAccount(Account Account, decimal Opening, IReadOnlyList<decimal> Months, bool InTotal);
public sealed record RollingBalanceGroup(string Name, string Path, IReadOnlyList<RollingBalanceAccount> Accounts, IReadOnlyList<RollingBalanceGroup> Children, decimal Opening, IReadOnlyList<decimal> Months);
