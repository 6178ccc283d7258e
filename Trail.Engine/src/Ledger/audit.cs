namespace Trail.Engine.Ledger;

/// A posting that uses a currency the ledger has no rule for. Written is the currency as written
/// on the posting. Account is the account it sits on.
public sealed record CurrencyMismatch(Posting Posting, Account Account, string Written);

/// One line of an account's statement: the change and the running total it leaves the account on.
public sealed record AccountStatementRow(Posting Posting, decimal Change, decimal Balance, int? Other);

/// A posting that names an account number the ledger does not know.
public sealed record UnknownAccount(Posting Posting, int Number);
