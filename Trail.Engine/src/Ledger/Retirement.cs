/*
 * Immutable records holding retirement balances per group and account kind, with an optional
 * per-account breakdown.
 */
namespace Trail.Engine.Ledger;

public sealed record RetirementBalanceGroup(string Group, AccountKind Kind, decimal Amount,
    IReadOnlyList<RetirementBalanceAccount> Accounts = null);

public sealed record RetirementBalanceAccount(string Name, decimal Amount);
