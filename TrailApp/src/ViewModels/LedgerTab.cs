/*
 * Twelve ledger tabs numbered zero to eleven; Accounts is first and the default.
 */
namespace TrailApp.ViewModels;

public enum LedgerTab
{
    Accounts = 0,
    Statement = 1,
    Income = 2,
    Balance = 3,
    Budget = 4,
    Bills = 5,
    Recurring = 6,
    Purchases = 7,
    Taxes = 8,
    Retirement = 9,
    Products = 10,
    ShoppingLists = 11,
}
