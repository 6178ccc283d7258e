using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Food;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>What one meal card shows. A figure that is not on the card
/// shows with a dash, and a breakdown row the label holds as "part of"
/// (saturates) is drawn sunk.</summary>
public partial class MealDetailViewModel : ObservableObject
{
    public ObservableCollection<string> Pills { get; } = [];
    public ObservableCollection<string> Ingredients { get; } = [];

    /// <summary>The card's figures: energy and the three macros.</summary>
    public ObservableCollection<FigureCell> Figures { get; } = [];

    /// <summary>The time figures: the reheat time, the last eating, how
    /// often it was eaten and the streak — only those the record holds.</summary>
    public ObservableCollection<FigureCell> Times { get; } = [];
    public ObservableCollection<BreakdownRow> Breakdown { get; } = [];
    public ObservableCollection<ReheatStep> Reheating { get; } = [];
    public ObservableCollection<NoteSection> Sections { get; } = [];
    public ObservableCollection<OutingRow> Outings { get; } = [];

    /// <summary>The card's title.</summary>
    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty] public partial PictureView? Picture { get; set; }
    [ObservableProperty] public partial string? Description { get; set; }
    [ObservableProperty] public partial string? Price { get; set; }
    [ObservableProperty] public partial string? Servings { get; set; }
    [ObservableProperty] public partial string? Supplier { get; set; }
    [ObservableProperty] public partial string? Notes { get; set; }
    [ObservableProperty] public partial string? Allergens { get; set; }
    [ObservableProperty] public partial bool Favorite { get; set; }

    /// <summary>The outings heading ("Eaten 7 times"); the nutrients
    /// heading is per 100 g.</summary>
    [ObservableProperty] public partial string OutingsHeading { get; set; } = "";
    [ObservableProperty] public partial string BreakdownHeading { get; set; } = "";

    /// <summary>The card's picture, when the file is here.</summary>
    public bool HasPicture => Picture?.IsHere ?? false;

    public bool HasDescription => Description is not null;
    public bool HasPrice => Price is not null;
    public bool HasSupplier => Supplier is not null;
    public bool HasNotes => Notes is not null;
    public bool HasIngredients => Ingredients.Count > 0;
    public bool HasAllergens => Allergens is not null;

    /// <summary>The contents section.</summary>
    public bool HasContents => HasIngredients || HasAllergens;

    public bool HasBreakdown => Breakdown.Count > 0;
    public bool HasReheating => Reheating.Count > 0;
    public bool HasOutings => Outings.Count > 0;

    /// <summary>
    /// Replaces everything the card shows with this meal's data, so a card can be reused for
    /// another meal. A null eating record leaves the time figures and the outings empty.
    /// </summary>
    public void Show(Meal meal, string? supplierTitle, CompanyTerms? supplier, EatingRecord? eating)
    {
        // German switches the nutrient labels and the reheating text to German. Every other
        // culture gets English.
        bool german = Loc.Culture.TwoLetterISOLanguageName == "de";

        Title = meal.Title;
        Picture = ParaCard.PictureOf(meal.Image);
        Description = meal.Description;
        Notes = meal.Notes;
        Favorite = meal.Favorite;
        // A product line without a supplier title is not shown. With both, the result reads "Title
        // · Line".
        Supplier = supplierTitle is null ? null :
            meal.Line is null ? supplierTitle : $"{supplierTitle} · {meal.Line}";
        Price = meal.Price is { } price
            ? Formats.Money(price, FoodViews.PriceCurrency(meal, supplier, "CHF"))
            : null;
        // A single serving uses its own text. Without a serving count, the size alone is shown, or
        // nothing when the size is also missing.
        Servings = meal.Servings is { } serves
            ? (serves == 1 ? Loc.T("food.servings.one") : Loc.T("food.servings", FoodViewModel.Figure(serves)))
              + (meal.ServingSize is { } size ? " · " + size : "")
            : meal.ServingSize;

        // Diet labels come first, then the tags marked with "#".
        Pills.Clear();
        foreach (string pill in meal.Diet)
            Pills.Add(pill);
        foreach (string tag in meal.Tags)
            Pills.Add("#" + tag);

        Ingredients.Clear();
        foreach (string ingredient in meal.Ingredients)
            Ingredients.Add(ingredient);
        Allergens = meal.Allergens.Count > 0 ? string.Join(", ", meal.Allergens) : null;

        // The card's own figures. The three macros follow even when one is
        // zero — the card writes "0 g", it does not leave the row out.
        Figures.Clear();
        Figures.Add(new FigureCell(Loc.T("food.kcal"), FoodViewModel.Figure(meal.Calories)));
        Figures.Add(new FigureCell(Loc.T("food.protein"), Grams(meal.Protein)));
        Figures.Add(new FigureCell(Loc.T("food.fat"), Grams(meal.Fat)));
        Figures.Add(new FigureCell(Loc.T("food.carbs"), Grams(meal.Carbs)));

        Times.Clear();
        if (meal.ReheatTime is { } minutes)
            Times.Add(new FigureCell(Loc.T("food.reheat"), Loc.T("food.minutes", FoodViewModel.Figure(minutes))));
        // The eating record, when the meal was eaten: the last eating, how
        // often, and the streak in weeks.
        if (eating is not null)
        {
            Times.Add(new FigureCell(Loc.T("food.lastEaten"), Formats.Date(eating.LastEaten)));
            Times.Add(new FigureCell(Loc.T("food.timesEaten"), eating.Count.ToString(Loc.Culture)));
            // AppServices.Today must be in the form yyyy-MM-dd, or ParseExact throws. A streak of
            // 0 weeks adds no row.
            int weeks = FoodViews.Streak(eating,
                DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            if (weeks > 0)
                Times.Add(new FigureCell(Loc.T("food.streak"), Loc.T("food.weeks", weeks)));
        }

        // Quantified nutrients: one line per nutrient, in the source's
        // order, value then unit.
        Breakdown.Clear();
        // The table is filled only when the meal holds some per-100 g data; otherwise it stays
        // empty and HasBreakdown hides it.
        if (meal.CaloriesPer100g is not null || meal.KjPer100g is not null || meal.Macronutrients.Count > 0
            || meal.Micronutrients.Count > 0)
        {
            string?[] energy = [
                meal.KjPer100g is { } kj ? FoodViewModel.Figure(kj) + " kJ" : null,
                meal.CaloriesPer100g is { } calories ? FoodViewModel.Figure(calories) + " kcal" : null,
            ];
            // Only the parts that are present are joined: both give "1200 kJ / 287 kcal", one
            // gives just that figure. With neither, the string is empty and the energy row is left
            // out, while the nutrient rows still follow.
            string energyValue = string.Join(" / ", energy.OfType<string>());
            if (energyValue.Length > 0)
                Breakdown.Add(new BreakdownRow(Loc.T("food.energy"), energyValue, IsSub: false));
            foreach (Nutrient nutrient in meal.Macronutrients.Concat(meal.Micronutrients))
            {
                string label = FoodViews.NutrientLabel(nutrient.Name, german);
                // A missing value shows as a dash. Trim removes the trailing space when the unit
                // is empty, so 12 with no unit gives "12", not "12 ".
                string value = nutrient.Value is { } held ? (FoodViewModel.Figure(held) + " " + nutrient.Unit).Trim() : "–";
                Breakdown.Add(new BreakdownRow(label, value, FoodViews.IsPartOf(nutrient.Name)));
            }
        }
        // The heading is set even when the table is empty; HasBreakdown decides whether it shows.
        BreakdownHeading = Loc.T("food.per100g");

        Reheating.Clear();
        foreach (ReheatStep step in FoodViews.Reheating(meal, supplier, a => german ? a.German : a.English))
            Reheating.Add(step);

        Sections.Clear();
        // Sections with empty text are left out so no blank heading is drawn.
        foreach (NoteSection section in meal.Sections.Where(s => s.Text.Length > 0))
            Sections.Add(section);

        // The outings, dated in the card's own format.
        Outings.Clear();
        foreach (Outing outing in eating?.Outings ?? [])
        {
            Outings.Add(new OutingRow(
                outing.Time is { } time ? Formats.Date(outing.Date) + ", " + time : Formats.Date(outing.Date),
                outing.PersonTitle,
                outing.Rating is { } stars ? new string('★', stars) + new string('☆', 5 - stars) : "",
                outing.Note));
        }

        // The count is taken after the fill, so it matches the rows shown.
        OutingsHeading = Loc.T("food.history", Outings.Count);
        // The Has flags are computed and are not announced when Picture, the texts or the
        // collections change. They must be raised after every fill, or the bound sections keep
        // their old visibility. HasContents depends on both the ingredients and the allergens.
        OnPropertyChanged(nameof(HasPicture));
        OnPropertyChanged(nameof(HasDescription));
        OnPropertyChanged(nameof(HasPrice));
        OnPropertyChanged(nameof(HasSupplier));
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(HasIngredients));
        OnPropertyChanged(nameof(HasAllergens));
        OnPropertyChanged(nameof(HasContents));
        OnPropertyChanged(nameof(HasBreakdown));
        OnPropertyChanged(nameof(HasReheating));
        OnPropertyChanged(nameof(HasOutings));
    }

    /// <summary>A gram value with the unit behind it; a figure that is
    /// not on the card shows with a dash.</summary>
    private static string Grams(decimal? value) => value is { } held ? FoodViewModel.Figure(held) + " g" : "–";
}
