using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Food;

namespace TrailApp.ViewModels;

/// <summary>
/// A single editable nutrient line: a name, its unit, and the value as typed (text, so
/// half-typed numbers survive the keystrokes in between). Converted to a
/// <see cref="Trail.Engine.Food.Nutrient"/> on demand.
/// </summary>
public partial class NutrientRow : ObservableObject
{

    [ObservableProperty] private string name = "";
    [ObservableProperty] private string unit = "";
    [ObservableProperty] private string value = "";

    // The unit follows from the known nutrients: type a name and the matching unit is
    // filled in, unless a unit is already set.
    partial void OnNameChanged(string value)
    {
        // A unit holding only whitespace counts as unset, so it still gets filled in.
        if (Unit.Trim().Length > 0) return;
        var id = FoodViews.NutrientId(value);
        var known = FoodViews.KnownNutrients.FirstOrDefault(n => n.Id == id);
        // A name with no match yields the default element, whose Id is null, and the unit is left
        // alone.
        if (known.Id is not null) Unit = known.Unit;
    }

    /// <summary>
    /// A blank name gives no nutrient at all. A blank unit is passed on as null, and a set unit is
    /// passed on trimmed.
    /// </summary>
    public Nutrient? ToNutrient() => Name.Trim().Length == 0 ? null :
        new Nutrient(FoodViews.NutrientId(Name), Blank(Unit), MealSheetViewModel.Number(Value));

    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
