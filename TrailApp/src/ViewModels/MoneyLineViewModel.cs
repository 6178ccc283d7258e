using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>One money line being entered: the account, the item, its price
/// and how it is measured.</summary>
public partial class MoneyLineViewModel : ObservableObject
{
    readonly Action onChanged;

    public MoneyLineViewModel(Action changed, IReadOnlyList<AccountChoice> choices)
    {
        onChanged = changed;
        Choices = choices;
    }

    public IReadOnlyList<AccountChoice> Choices { get; }

    [ObservableProperty] public partial AccountChoice? Account { get; set; }
    [ObservableProperty] public partial string Name { get; set; } = "";
    [ObservableProperty] public partial string AmountText { get; set; } = "";
    [ObservableProperty] public partial string QuantityText { get; set; } = "1";
    /// <summary>0-100; empty for no discount.</summary>
    [ObservableProperty] public partial string DiscountText { get; set; } = "";
    [ObservableProperty] public partial string Note { get; set; } = "";

    public decimal? Amount => PostingSheetViewModel.ParseAmount(AmountText);

    /// <summary>
    /// Empty, unparsable, zero or negative text counts as one.
    /// </summary>
    public int Quantity => int.TryParse(QuantityText.Trim(), out var q) && q > 0 ? q : 1;

    /// <summary>
    /// The percent sign is dropped before parsing; zero or less means no discount and anything
    /// above 100 is held at 100.
    /// </summary>
    public decimal? Discount
        => PostingSheetViewModel.ParseAmount(DiscountText.Replace("%", "", StringComparison.Ordinal)) is > 0 and var d
            ? Math.Min(100, d) : null;

    [ObservableProperty] public partial bool IsWeighed { get; set; }
    [ObservableProperty] public partial string WeightText { get; set; } = "";
    [ObservableProperty] public partial Choice<ProductUnit>? WeightUnit { get; set; }
    [ObservableProperty] public partial Choice<ProductBasis>? PricePer { get; set; }

    /// <summary>
    /// Present only when weighed, the weight parses above zero, both units are chosen and measure
    /// the same thing; BaseUnitQuantity is how many weight units make one price basis, so a 100 g
    /// basis with kilograms gives 0.1.
    /// </summary>
    public (decimal Quantity, string Unit, decimal BaseUnitQuantity)? Scale
        => IsWeighed
           && PostingSheetViewModel.ParseAmount(WeightText) is > 0 and var w
           && WeightUnit?.Value is { } unit && PricePer?.Value is { } basis
           && Products.MeasureOf(unit) == Products.MeasureOf(basis.Unit)
            ? (w, Products.UnitCode(unit), Products.InBase(basis.Size, basis.Unit) / Products.InBase(1, unit))
            : null;

    /// <summary>Fills the weighing fields from a line sold by weight.</summary>
    public void Weigh(ExpenseLine line)
    {
        if (Products.Weighed(line) is not var (quantity, basis, unit))
        {
            return;
        }
        WeightText = quantity.ToString("0.###", Loc.Culture);
        WeightUnit = ProductWords.Weights.FirstOrDefault(w => w.Value == unit);
        var basisBase = Products.InBase(basis, unit);
        // Prefers the basis equal in size to the line's own; when none matches, takes the first
        // basis of the same measure so PricePer is never left unset.
        PricePer = ProductWords.Bases.FirstOrDefault(
                      b => Products.MeasureOf(b.Value.Unit) == Products.MeasureOf(unit)
                        && Products.InBase(b.Value.Size, b.Value.Unit) == basisBase)
                  ?? ProductWords.Bases.First(b => Products.MeasureOf(b.Value.Unit) == Products.MeasureOf(unit));
        IsWeighed = true;
    }

    /// <summary>How this line is measured, as one control sees it: a unit
    /// count, or "by weight" which opens the weighing fields.</summary>
    [NotAnEditAttribute]
    public Choice<ProductUnit> Measure
    {
        // WeightUnit is set whenever IsWeighed turns true, so it is taken as present here.
        get => IsWeighed
            ? WeightUnit!
            : ProductWords.Units.First(u => u.Value == ProductUnit.Piece);
        [param: System.Diagnostics.CodeAnalysis.AllowNull]
        set
        {
            if (value is null)
            {
                return;                        // a combo-box blip
            }
            // Pieces means a count; any other unit is a weight, and choosing it both sets the unit
            // and opens weighing.
            if (value.Value == ProductUnit.Piece)
            {
                IsWeighed = false;             // quantity counts instead of weight
            }
            else
            {
                WeightUnit = value;            // the measure is a weight,
                IsWeighed = true;              // the choice is the unit
            }
        }
    }

    [NotAnEditAttribute]
    public string MeasureText
    {
        // One text box serves both modes, so it edits the weight or the quantity depending on
        // IsWeighed.
        get => IsWeighed ? WeightText : QuantityText;
        [param: System.Diagnostics.CodeAnalysis.AllowNull]
        set { if (IsWeighed) WeightText = value!; else QuantityText = value!; }
    }

    [NotAnEditAttribute]
    public ExpenseLine Line => new()
    {
        Name = Name.Trim(),
        Price = Amount,
        Quantity = Scale is null ? Quantity : 1,
        Discount = Discount,
        Note = Note.Trim().Length > 0 ? Note.Trim() : null,
        Product = Product,
        Package = Product is null ? null : Package,
        Amount = Scale?.Quantity,
        AmountUnit = Scale?.Unit,
        Per = Scale?.BaseUnitQuantity
    };

    /// <summary>
    /// Measure and MeasureText depend on the quantity, weight and weighing fields, so the bound
    /// control is refreshed along with the total.
    /// </summary>
    void Measured()
    {
        OnPropertyChanged(nameof(Measure));
        OnPropertyChanged(nameof(MeasureText));
        Counted();
    }

    /// <summary>The line's total rounded to cents, or empty when it has none.</summary>
    [NotAnEditAttribute]
    public string TotalText
        => Totals.LineTotal(Line) is { } sum ? Balances.RoundCents(sum).ToString("N2", Loc.Culture) : "";

    /// <summary>
    /// Every change that can move the total ends here, so the total and the owner's notice stay in
    /// step.
    /// </summary>
    void Counted()
    {
        OnPropertyChanged(nameof(TotalText));
        onChanged();
    }

    /// <summary>The catalogue product this line is linked to.</summary>
    [ObservableProperty] public partial Guid? Product { get; set; }
    [ObservableProperty] public partial string? Package { get; set; }

    /// <summary>The product chosen or made for this line, handed on to Picked.</summary>
    [ObservableProperty, NotAnEditAttribute] public partial ProductPickItem? Pick { get; set; }

    /// <summary>What the linked product is, for the line.</summary>
    [ObservableProperty, NotAnEditAttribute] public partial string ProductText { get; set; } = "";
    /// <summary>Whether the line names a product of the book; Described raises it with the product.</summary>
    public bool IsLinked => Product is not null;

    /// <summary>Whether the line can be written: it has an account and an amount.</summary>
    public bool Complete => Account is not null && Amount is not null;


    /// <summary>
    /// A product can only be made from a named, unlinked line whose owner handles Picked.
    /// </summary>
    public bool CanMakeProduct => Product is null && Name.Trim().Length > 0 && Picked is not null;

    /// <summary>A product was chosen or made for this line.</summary>
    [NotAnEditAttribute] public Action<MoneyLineViewModel, ProductPickItem>? Picked { get; init; }

    /// <summary>Names the linked product and package.</summary>
    [NotAnEditAttribute] public Func<Guid?, string?, string>? Describe { get; init; }

    /// <summary>
    /// The description and link state follow both Product and Package, so either change runs this.
    /// </summary>
    void Described()
    {
        ProductText = Describe?.Invoke(Product, Package) ?? "";
        OnPropertyChanged("IsLinked");
        OnPropertyChanged(nameof(CanMakeProduct));
        onChanged();
    }

    [RelayCommand] void Unlink() => (Product, Package) = (null, null);

    partial void OnAccountChanged(AccountChoice? value) => onChanged();

    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(CanMakeProduct));
        onChanged();
    }

    partial void OnAmountTextChanged(string value) => Counted();

    partial void OnQuantityTextChanged(string value) => Measured();

    partial void OnDiscountTextChanged(string value) => Counted();

    partial void OnIsWeighedChanged(bool value)
    {
        if (value)
        {
            // Kilograms and the first basis of the unit's measure are filled only when empty, so
            // values set by Weigh or Measure before this flag are kept.
            WeightUnit ??= ProductWords.Weights.First(w => w.Value == ProductUnit.Kilogram);
            PricePer ??= ProductWords.Bases.First(b => Products.MeasureOf(b.Value.Unit) == Products.MeasureOf(WeightUnit!.Value));
            // The quantity resets to one so a count typed earlier does not linger hidden behind
            // the weight fields.
            QuantityText = "1";
        }
        Measured();
    }

    partial void OnWeightTextChanged(string value) => Measured();

    partial void OnWeightUnitChanged(Choice<ProductUnit>? value)
    {
        // A unit switched to another measure would leave Scale empty, so the basis is moved to the
        // first one of the new measure.
        if (value is { } unit
            && PricePer is { } per
            && Products.MeasureOf(per.Value.Unit) != Products.MeasureOf(unit.Value))
        {
            PricePer = ProductWords.Bases.First(b => Products.MeasureOf(b.Value.Unit) == Products.MeasureOf(unit.Value));
        }
        Measured();
    }

    partial void OnPricePerChanged(Choice<ProductBasis>? value) => Measured();

    partial void OnProductChanged(Guid? value) => Described();

    partial void OnPackageChanged(string? value) => Described();

    partial void OnPickChanged(ProductPickItem? value)
    {
        // A cleared pick is ignored; only an actual choice is handed on.
        if (value is not null)
        {
            Picked?.Invoke(this, value);
        }
    }
}
