using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Money;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// A shop's price in the editing sheet, with its currency as its own field so it never sits
/// inside the amount; it works out, itself, what lands after the card shop's discount.
/// </summary>
public sealed partial class OfferRowViewModel : ObservableObject
{
    private readonly Func<string, decimal?>? shopOff;

    [NotAnEdit] public ProductOffer? Before { get; init; }

    [ObservableProperty] private string company = "";
    /// <summary>
    /// The package this price is for, taken from the product's own packages so the price always
    /// states what it buys. Null while nothing is set, so that case can be recognised.
    /// </summary>
    [ObservableProperty] private PackageRowViewModel? package;
    [ObservableProperty] private string articleName = "";
    [ObservableProperty] private string priceText = "";
    [ObservableProperty] private string currency = "";

    [NotAnEdit] public string? Seen { get; set; }

    [ObservableProperty][property: NotAnEdit] private string seenText = "";

    /// <summary>Looks up a shop's card discount while this row is being edited.</summary>
    [NotAnEdit]
    public Func<string, decimal?>? ShopOff
    {
        get => shopOff;
        // Set only at creation, and the text is worked out at once, since no field change has
        // fired yet to do it.
        init { shopOff = value; ShowAfterShop(); }
    }

    [ObservableProperty][property: NotAnEdit] private string afterShopText = "";

    private void ShowAfterShop()
    {
        // The note appears only with a discount above zero and a readable price; otherwise it is
        // cleared to empty. A blank currency is shown as CHF.
        AfterShopText = ShopOff?.Invoke(Company.Trim()) is { } discount && discount > 0m
            && TrailApp.ViewModels.PostingSheetViewModel.ParseAmount(PriceText) is { } seen
                ? Loc.T("product.afterShop", Formats.Money(Trail.Engine.Money.Products.AfterShop(seen, discount),
                        Currency.Trim().Length > 0 ? Currency.Trim() : "CHF"), discount.ToString("0.##", Loc.Culture))
                : "";
    }

    /// <summary>
    /// Shop, price and currency are the inputs to the note, so a change to any of them recomputes
    /// it.
    /// </summary>
    partial void OnCompanyChanged(string value) => ShowAfterShop();
    partial void OnPriceTextChanged(string value) => ShowAfterShop();
    partial void OnCurrencyChanged(string value) => ShowAfterShop();
}
