/*
 * Wraps a ledger account and its amount as a selectable chart row, recomputing its display strings
 * from the account on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Ledger;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

public partial class ChartRow : ObservableObject
{
    /// <summary>
    /// Passed to Formats.Money together with the amount; it stays null unless the caller supplies
    /// it.
    /// </summary>
    private readonly string foreign;

    public ChartRow(Account account, decimal amount, string foreign = null)
    {
        this.foreign = foreign;
        Account = account;
        Amount = amount;
    }

    public Account Account { get; }

    public decimal Amount { get; }

    public string Number => Account.Number.ToString(Loc.Culture);

    public string Title => Titles.Of(Account);

    public string Label => $"{Account.Number} {Title}";

    public string Figure => Formats.Money(Amount, foreign);

    public string Currency => Account.Currency ?? "";

    public bool IsNegative => Amount < 0;

    public bool IsClosed => Account.Closed != null;

    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notification; none of the
    /// other members raise it.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}
