using System;
using System.Collections.Generic;
using System.Linq;
using Trail.Data;
using Trail.Engine.Ledger;

namespace TrailApp.ViewModels;

/// <summary>The money layer every pane reads — the ledger, the
/// groups, and the reference data — gathered once so a page opens a
/// real context instead of building one field by field.</summary>
public sealed record MoneyContext(
    LedgerData Ledger, string Home,
    IReadOnlyList<Counterparty> Counterparties,
    IReadOnlyList<string> Areas,
    IReadOnlyList<CategoryChoice> Categories,
    IReadOnlyList<Stored<Trail.Engine.Money.Bill>>? Bills = null,
    StoredProducts? Products = null)
{
    /// <summary>An empty one, for the design canvas.</summary>
    public static readonly MoneyContext Empty = new(
        new LedgerData(System.Array.Empty<Account>(), System.Array.Empty<Journal>()),
        "CHF", System.Array.Empty<Counterparty>(),
        System.Array.Empty<string>(), System.Array.Empty<CategoryChoice>());

    /// <summary>Every counterparty name, in the order they are kept.</summary>
    public IReadOnlyList<string> Names =>
        [.. Counterparties.Select(c => c.Title)];

    /// <summary>The standing order discount of the counterparty with
    /// this name, if there is one — the prefill for a new order's
    /// per-cent.</summary>
    public decimal? ShopOff(string company) => Counterparties
        .FirstOrDefault(c => string.Equals(c.Title, company.Trim(),
            global::System.StringComparison.OrdinalIgnoreCase))?.OrderDiscount;

    /// <summary>The accounts a pane may choose from — open ones, of a
    /// kind. An empty list of kinds asks for everything.</summary>
    public IReadOnlyList<AccountChoice> AccountsOf(params AccountKind[] kinds) =>
        [.. Ledger.Accounts
            .Where(a => a.Closed == null && (kinds.Length == 0 || kinds.Contains(a.Kind)))
            .Select(a => new AccountChoice(a))];
}
