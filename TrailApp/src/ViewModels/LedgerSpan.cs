/*
 * Ledger period: Month, Quarter or Year; Month is the default.
 */
namespace TrailApp.ViewModels;

public enum LedgerSpan
{
    Month = 0,
    Quarter = 1,
    Year = 2,
}
