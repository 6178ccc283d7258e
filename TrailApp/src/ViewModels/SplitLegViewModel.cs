using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

using TrailApp.Localization;

/// <summary>
/// One split being entered.
/// </summary>
public partial class SplitLegViewModel(Action changed, IReadOnlyList<AccountChoice> choices)
    : ObservableObject
{
    /// <summary>Every account to choose from.</summary>
    public IReadOnlyList<AccountChoice> Choices { get; } = choices;

    /// <summary>The account, type-ahead and all.</summary>
    [ObservableProperty]
    private AccountChoice? account;

    /// <summary>
    /// Both the account and the amount report every change through the same callback, so the owner
    /// can recheck the posting; the text does not.
    /// </summary>
    partial void OnAccountChanged(AccountChoice? value) => changed();

    /// <summary>The amount, as typed.</summary>
    [ObservableProperty]
    private string amountText = "";

    partial void OnAmountTextChanged(string value) => changed();

    /// <summary>What is said about this posting, optional.</summary>
    [ObservableProperty]
    private string text = "";

    /// <summary>The amount as typed, or <see langword="null"/> when there is none.</summary>
    public decimal? Amount => PostingSheetViewModel.ParseAmount(AmountText);
}
