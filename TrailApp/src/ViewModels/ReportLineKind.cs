/*
 * Report line kinds Group, Account and Total; Group is the default.
 */
namespace TrailApp.ViewModels;

public enum ReportLineKind
{
    Group = 0,
    Account = 1,
    Total = 2,
}
