using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Money;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// A product's package in the editing sheet, taken apart into its separate fields so
/// that every one of them can be lined up. The count is the plain field; the size
/// carries a bag unit; the label is what the person wrote in their own words.
/// </summary>
public sealed partial class PackageRowViewModel : ObservableObject
{
    /// <summary>
    /// A fresh row gets a new id; rows built by Of keep the package's id, so an edited package
    /// stays the same package to the engine.
    /// </summary>
    [NotAnEdit] public string Id { get; init; } = Guid.CreateVersion7().ToString();

    /// <summary>
    /// Each field also raises Shown, so the table line follows every keystroke in count, size, unit
    /// or label.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shown))] private string countText = "1";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shown))] private string sizeText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shown))] private Choice<ProductUnit> unit = ProductWords.Units[0];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shown))] private string label = "";

    /// <summary>What the table shows; says it is unfinished while there is no size yet.</summary>
    public string Shown
    {
        get
        {
            var package = AsPackage();
            // With no usable package the row still shows the trimmed label if there is one, and
            // falls back to the unfinished note only when the label is blank too.
            return package is null ? (Label.Trim().Length > 0 ? Label.Trim() : Loc.T("product.packageUnfinished")) : ProductWords.Package(package);
        }
    }

    /// <summary>The package as the engine knows it; null until there is a size at all.</summary>
    public ProductPackage? AsPackage()
    {
        // NumberStyles.None rejects signs, spaces inside, separators and decimals, so "2" counts
        // while "+2", "1,000" or "2.5" leave the package unfinished, as does zero.
        if (!int.TryParse(CountText.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var count) || count < 1) return null;
        var size = PostingSheetViewModel.ParseAmount(SizeText);
        if (size is null or <= 0m) return null; // a package has no size while zero or less
        return new ProductPackage(Id, count, size.Value, Unit.Value, Label.Trim());
    }

    /// <summary>
    /// Size is written with at most three decimals, so 1.25 becomes "1.25" and 2 becomes "2". First
    /// throws when the package's unit is not among the offered units.
    /// </summary>
    public static PackageRowViewModel Of(ProductPackage package) => new()
    {
        Id = package.Id,
        CountText = package.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        SizeText = package.Size.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        Unit = ProductWords.Units.First(u => u.Value == package.Unit),
        Label = package.Label
    };
}
