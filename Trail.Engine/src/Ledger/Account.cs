/*
 * Defines the five account kinds and the account record. Each account carries a number, title and
 * kind, and may also have a group, currency, opening amount and bank fields. The kind alone
 * decides which side raises a balance.
 */
using System.Runtime.CompilerServices;

namespace Trail.Engine.Ledger;

/// <summary>The kinds an account can be, and the few rules that follow from that.</summary>
public enum AccountKind
{
    Asset, Liability, Equity, Income, Expense,
}

public static class AccountKinds
{
    /// <summary>
    /// Asset and expense accounts grow on the debit side. Liability, equity and income accounts
    /// give false here.
    /// </summary>
    public static bool IncreasesOnDebit(this AccountKind kind) =>
        kind is AccountKind.Asset or AccountKind.Expense;
}

public record Account()
{
    public required int Number { get; init; }
    public required string Title { get; init; }
    public required AccountKind Kind { get; init; }
    public string Group { get; init; } = "";
    public string? Currency { get; init; }
    public decimal Opening { get; init; }
    public string? OpeningDate { get; init; }
    public string? Closed { get; init; }
    public string? Iban { get; init; }
    public string? BankAccount { get; init; }
    public string? PersonTitle { get; init; }
}
