using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Engine.People;
using Trail.Engine.Seed;
using TrailApp.Localization;
using TrailApp.Services;
using FoodBoard = Trail.Engine.Food.FoodBoard;

namespace TrailApp.ViewModels;

/// <summary>
/// The meal sheet: the form a ready meal is entered and edited in — title, description,
/// reheating for each appliance, price, supplier and line, diet, allergens, ingredients, tags
/// and the nutrition figures, either per serving or as a per-100 g breakdown from which the
/// portion is worked out. Saving writes the meal to the food space.
/// </summary>
public partial class MealSheetViewModel : EditSheet
{
    private readonly Func<Task> _saved;
    /// <summary>
    /// An empty board and id map stand in until OpenAsync supplies the real ones, so FillLines can
    /// run before the sheet is opened.
    /// </summary>
    private StoredFood _food = new(FoodBoard.Empty, new Dictionary<string, Guid>());
    private Meal? _before;
    private Guid? _uid;
    private string? _path;

    public MealSheetViewModel(Func<Task> saved)
    {
        _saved = saved;
        // German interfaces take the third name of each known nutrient and every other language
        // takes the second.
        NutrientNames = [.. FoodViews.KnownNutrients.Select(n =>
            Loc.Culture.TwoLetterISOLanguageName == "de" ? n.Item3 : n.Item2)];
        Pictures = new PictureEditor { Space = () => AppServices.SpaceOf(Module.Food) };
    }

    /// <summary>The appliances to pick from, "no appliance" first.</summary>
    public ObservableCollection<FoodChoice> Appliances { get; } = new();
    /// <summary>The companies to pick from, "no supplier" first.</summary>
    public ObservableCollection<FoodChoice> Suppliers { get; } = new();
    /// <summary>The product lines offered for the chosen supplier.</summary>
    public ObservableCollection<string> Lines { get; } = new();
    /// <summary>The breakdown's macronutrient rows.</summary>
    public ObservableCollection<NutrientRow> Macronutrients { get; } = new();
    /// <summary>The breakdown's micronutrient rows.</summary>
    public ObservableCollection<NutrientRow> Micronutrients { get; } = new();
    /// <summary>The known nutrient names, in the interface's language.</summary>
    public IReadOnlyList<string> NutrientNames { get; }
    /// <summary>The meal's pictures.</summary>
    public PictureEditor Pictures { get; }

    /// <summary>The figures as text: book style, no thousands separators, decimal point.</summary>
    private static string Text(decimal? value) =>
        value?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";

    /// <summary>The card still saying "new meal".</summary>
    [ObservableProperty] bool isNew;
    /// <summary>The heading — the meal's name for a meal already entered, "new meal" for one
    /// not yet saved.</summary>
    [ObservableProperty] string heading = "";
    /// <summary>A reply saying why the meal would not save.</summary>
    [ObservableProperty] string message = "";

    // ---- The sheet's figures, in the order the book keys them ------------

    /// <summary>The meal's title — unique among the meals.</summary>
    [ObservableProperty] string titleText = "";
    /// <summary>The meal's description, plain text.</summary>
    [ObservableProperty] string description = "";
    /// <summary>The number of servings.</summary>
    [ObservableProperty] string servings = "";
    /// <summary>How long the meal heats.</summary>
    [ObservableProperty] string reheatTime = "";
    /// <summary>The temperature, as typed.</summary>
    [ObservableProperty] string reheatTemp = "";
    /// <summary>The appliance the instructions are for.</summary>
    [ObservableProperty] FoodChoice? appliance;

    /// <summary>
    /// Switching appliance loads that appliance's stored text from the meal as it was opened. Text
    /// typed for the previous appliance is not kept, so only the last chosen appliance's text
    /// reaches the save.
    /// </summary>
    partial void OnApplianceChanged(FoodChoice? value) => ReheatText = OwnReheat(_before, value)?.Text ?? "";

    /// <summary>The instructions for the chosen appliance.</summary>
    [ObservableProperty] string reheatText = "";
    /// <summary>What the meal costs in the company's book.</summary>
    [ObservableProperty] string price = "";
    /// <summary>The price's currency — the ISO 4217 code, normalised to its capital
    /// letters; blank leaves the currency unsaid.</summary>
    [ObservableProperty] string priceCurrency = "";
    /// <summary>The company cooking it — one of the companies among the contacts,
    /// or none, which leaves the meal unattributed.</summary>
    [ObservableProperty] FoodChoice? supplier;

    partial void OnSupplierChanged(FoodChoice? value) => FillLines();

    /// <summary>The product line — picked from the supplier's lines, or typed.</summary>
    [ObservableProperty] string line = "";
    /// <summary>Diet marks, commas apart — "vegetarian, vegan".</summary>
    [ObservableProperty] string diet = "";
    /// <summary>Allergens and intolerances, commas apart.</summary>
    [ObservableProperty] string allergens = "";
    /// <summary>What the meal is: one spec per line.</summary>
    [ObservableProperty] string ingredients = "";
    /// <summary>Tags, commas apart.</summary>
    [ObservableProperty] string tags = "";
    /// <summary>Marked as a favourite.</summary>
    [ObservableProperty] bool favorite;
    /// <summary>Longer notes about the meal.</summary>
    [ObservableProperty] string notes = "";
    // ---- The label, as the book writes it: Calories, Fat, Carbs, Sugar, Salt --

    /// <summary>Per serving, in kcal.</summary>
    [ObservableProperty] string calories = "";
    /// <summary>Per serving, in kJ.</summary>
    [ObservableProperty] string kj = "";
    /// <summary>Grams.</summary>
    [ObservableProperty] string protein = "";
    /// <summary>Grams.</summary>
    [ObservableProperty] string fat = "";
    /// <summary>Grams.</summary>
    [ObservableProperty] string carbs = "";
    /// <summary>The serving size, as typed; its grams turn the per-100 g figures into a portion.</summary>
    [ObservableProperty] string servingSize = "";
    /// <summary>The label's per-100 g column, in kcal.</summary>
    [ObservableProperty] string caloriesPer100g = "";
    /// <summary>The label's per-100 g kJ column.</summary>
    [ObservableProperty] string kjPer100g = "";
    /// <summary>True while the per-100 g breakdown is kept; the per-serving figures are then
    /// worked out from it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PerServing))] bool hasBreakdown;
    /// <summary>True while the figures are keyed per serving.</summary>
    public bool PerServing => !HasBreakdown;

    // ---- The breakdown, when the right columns are wanted instead of none ----------

    partial void OnCaloriesPer100gChanged(string value) => Recompute();
    partial void OnKjPer100gChanged(string value) => Recompute();
    partial void OnServingSizeChanged(string value) => Recompute();

    // ---- The meal's own labels -------------------------------------------

    /// <summary>The portion's figures in plain words; empty without a breakdown.</summary>
    [ObservableProperty] string portionLine = "";
    /// <summary>The id of the meal just saved.</summary>
    public Guid? LastSaved { get; private set; }

    /// <summary>Loads the sheet with a meal, or empty for a new one.</summary>
    public async Task OpenAsync(StoredFood food, Meal? meal)
    {
        _food = food;
        _before = meal;
        _path = meal?.Path;
        // The record id is looked up by the meal's path, and a new meal starts with no id. Save
        // uses the id to choose between editing and adding.
        _uid = meal is null ? null : food.Ids.GetValueOrDefault(meal.Path);
        IsNew = meal is null;
        Message = "";
        // The heading is fixed when the sheet opens and does not follow edits to the title.
        Heading = meal is null ? Loc.T("food.newMeal") : meal.Title;
        Fill(Appliances, new[] { new FoodChoice("", Loc.T("food.noAppliance")) }
            .Concat(FoodViews.Appliances.Select(a => new FoodChoice(a.Id,
                Loc.Culture.TwoLetterISOLanguageName == "de" ? a.German : a.English))));
        IReadOnlyList<Contact> contacts;
        await using (var people = AppServices.SpaceOf(Module.People).OpenDb())
            contacts = await Stores.ContactsAsync(people);
        var cooks = contacts.Where(c => c.Kind == ContactKind.Company).ToList();
        // Companies ranging meals are offered when there are any; "mahlzeiten" is the German spelling.
        var offered = cooks.Where(c => c.Roles.Contains("meals", StringComparer.OrdinalIgnoreCase)
                || c.Roles.Contains("mahlzeiten", StringComparer.OrdinalIgnoreCase))
            .ToList();
        // If no company carries a meals role, every company is offered rather than an empty list.
        var stands = (offered.Count > 0 ? offered : cooks).Select(c => c.Title).ToList();
        // The meal's current supplier stays selectable even when it no longer qualifies, so
        // opening and saving does not silently drop it.
        if (meal?.SupplierTitle is { } standing && !stands.Contains(standing, StringComparer.OrdinalIgnoreCase))
            stands.Add(standing);
        Fill(Suppliers, new[] { new FoodChoice("", Loc.T("food.noSupplier")) }
            .Concat(stands.OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase).Select(t => new FoodChoice(t, t))));

        TitleText = meal?.Title ?? "";
        Description = meal?.Description ?? "";
        Servings = Text(meal?.Servings);
        ReheatTime = Text(meal?.ReheatTime);
        ReheatTemp = meal?.ReheatTemp ?? "";
        // The stored appliance name is mapped to its id first. An unknown or missing appliance
        // falls back to the "no appliance" entry at index 0.
        Appliance = Appliances.FirstOrDefault(a => a.Value == (FoodViews.ApplianceOf(meal?.ReheatAppliance)?.Id ?? ""))
            ?? Appliances[0];
        ReheatText = OwnReheat(meal, Appliance)?.Text ?? "";
        Price = Text(meal?.Price);
        PriceCurrency = meal?.PriceCurrency ?? "";
        // Supplier titles match without regard to case. An unmatched title falls back to "no
        // supplier", which saves as null.
        Supplier = Suppliers.FirstOrDefault(s => string.Equals(s.Value, meal?.SupplierTitle ?? "", StringComparison.OrdinalIgnoreCase))
            ?? Suppliers[0];
        Line = meal?.Line ?? "";
        Diet = string.Join(", ", meal?.Diet ?? []);
        Allergens = string.Join(", ", meal?.Allergens ?? []);
        Ingredients = string.Join("\n", meal?.Ingredients ?? []);
        Tags = string.Join(", ", meal?.Tags ?? []);
        Favorite = meal?.Favorite ?? false;
        Notes = meal?.Notes ?? "";
        // Each per-100 g setter below already triggers Recompute, but HasBreakdown is still from
        // the previous meal at that point. The explicit Recompute after HasBreakdown is set
        // produces the right portion line.
        Calories = Text(meal?.Calories);
        Kj = Text(meal?.Kj);
        Protein = Text(meal?.Protein);
        Fat = Text(meal?.Fat);
        Carbs = Text(meal?.Carbs);
        ServingSize = meal?.ServingSize ?? "";
        CaloriesPer100g = Text(meal?.CaloriesPer100g);
        KjPer100g = Text(meal?.KjPer100g);
        Macronutrients.Clear();
        Micronutrients.Clear();
        foreach (var nutrient in meal?.Macronutrients ?? [])
            Macronutrients.Add(RowOf(nutrient));
        foreach (var nutrient in meal?.Micronutrients ?? [])
            Micronutrients.Add(RowOf(nutrient));
        // The breakdown is open when the meal arrives with any per-100 g figure or nutrient row.
        HasBreakdown = meal is not null
            && (meal.CaloriesPer100g is not null || meal.KjPer100g is not null
                || meal.Macronutrients.Count > 0 || meal.Micronutrients.Count > 0);
        Pictures.Show(meal?.Image, null, () => PictureFolders.For(_path, "meal"));
        Recompute();
        IsOpen = true;
    }

    /// <summary>A nutrient as an editable row, which recomputes the portion when it changes.</summary>
    private NutrientRow RowOf(Nutrient nutrient)
    {
        var row = new NutrientRow
        {
            Unit = nutrient.Unit ?? "",
            Name = FoodViews.NutrientLabel(nutrient.Name, Loc.Culture.TwoLetterISOLanguageName == "de"),
            Value = Text(nutrient.Value)
        };
        // Any edit to a row, including its name or unit, refreshes the portion line.
        row.PropertyChanged += (_, _) => Recompute();
        return row;
    }

    /// <summary>The supplier's own lines, or every line the meals already carry.</summary>
    private void FillLines()
    {
        // The empty value of the "no supplier" entry is passed as null, so no company is looked
        // up.
        var company = _food.Board.CompanyTitled(Supplier?.Value is { Length: > 0 } title ? title : null);
        // Without a supplier, or a supplier with no lines of its own, every line used by any meal
        // is offered, once each regardless of case.
        IEnumerable<string> lines = company?.Lines is { Count: > 0 } own
            ? own
            : _food.Board.Meals.Select(m => m.Line).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.CurrentCultureIgnoreCase);
        Fill(Lines, lines);
    }

    /// <summary>Opens the per-100 g breakdown, seeded from the per-serving figures and the
    /// serving's grams.</summary>
    [RelayCommand]
    private void AddBreakdown()
    {
        var grams = FoodViews.ServingGrams(ServingSize);
        // This works a per-serving figure back to per-100 g. For example, 250 kcal in a 400 g
        // serving gives 250 × 100 / 400 = 62.5. If the grams or the figure can't be read, the
        // field is left blank.
        string Back(string perServing) =>
            grams is { } g && Number(perServing) is { } value
                ? Text(Math.Round(value * 100m / g, 1))
                : "";

        CaloriesPer100g = Back(Calories);
        KjPer100g = Back(Kj);
        Macronutrients.Clear();
        // The macro rows are rebuilt in this fixed order. Saturated fat, sugar and fibre have no
        // per-serving field, so they start empty.
        foreach (var (name, value) in new[]
                 {
                     ("fat", Back(Fat)), ("saturatedFat", ""), ("carbs", Back(Carbs)),
                     ("sugar", ""), ("fibre", ""), ("protein", Back(Protein))
                 })
        {
            Macronutrients.Add(RowOf(new Nutrient(name, "g", Number(value))));
        }
        // Salt is seeded only when there are no micro rows, so existing micronutrients are neither
        // duplicated nor replaced.
        if (Micronutrients.Count == 0)
            Micronutrients.Add(RowOf(new Nutrient("salt", "g", null)));
        HasBreakdown = true;
        Recompute();
    }

    [RelayCommand]
    private void AddMacro() => Macronutrients.Add(RowOf(new Nutrient("", "g", null)));

    [RelayCommand]
    private void AddMicro() => Micronutrients.Add(RowOf(new Nutrient("", "", null)));

    [RelayCommand]
    private void RemoveNutrient(NutrientRow? row)
    {
        // A row belongs to only one list, so it is removed from the micro list only if it was not
        // found among the macros.
        if (row is not null && !Macronutrients.Remove(row))
            Micronutrients.Remove(row);
        Recompute();
    }

    // ---- Lines ---------------------------------------------------------------

    /// <summary>The portion's figures, worked out from the per-100 g columns and the serving's grams.</summary>
    private FoodViews.PortionFigures Portion() =>
        FoodViews.Portion(Number(CaloriesPer100g), Number(KjPer100g),
            [.. Macronutrients.Select(r => r.ToNutrient()).OfType<Nutrient>()],
            FoodViews.ServingGrams(ServingSize));

    /// <summary>The portion in its own terms — calories, protein, fat and carbs for the serving.</summary>
    private void Recompute()
    {
        // In per-serving mode there is nothing to work out, so the line is cleared.
        if (!HasBreakdown)
        {
            PortionLine = "";
            return;
        }
        var portion = Portion();
        // The portion sentence is shown once calories or protein can be worked out. Otherwise a
        // "none" message is shown.
        PortionLine = portion.Calories.HasValue || portion.Protein.HasValue
            ? Loc.T("food.portion", FoodViewModel.Figure(portion.Calories), FoodViewModel.Figure(portion.Protein),
                FoodViewModel.Figure(portion.Fat), FoodViewModel.Figure(portion.Carbs))
            : Loc.T("food.portionNone");
    }


    // ---- Save ----------------------------------------------------------------

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    // ---- Nutrients: the full view, the label's own arithmetic ------------

    /// <summary>What the sheet keys in, as the record's field set.</summary>
    private Dictionary<string, JsonElement> Fields()
    {
        var fields = new Dictionary<string, JsonElement>()
        {
            ["description"] = Writes.Json(Blank(Description)),
            ["image"] = Pictures.HeroJson(),
            ["servings"] = Writes.Json(Number(Servings)),
            ["reheatTime"] = Writes.Json(Number(ReheatTime)),
            ["reheatTemp"] = Writes.Json(Blank(ReheatTemp)),
            ["reheatAppliance"] = Writes.Json(Appliance?.Value is { Length: > 0 } a ? a : null),
            ["reheating"] = Reheating(),
            ["price"] = Writes.Json(Number(Price)),
            ["priceCurrency"] = Writes.Json(Blank(PriceCurrency)?.ToUpperInvariant()),
            ["supplierTitle"] = Writes.Json(Supplier?.Value is { Length: > 0 } s ? s : null),
            ["line"] = Writes.Json(Blank(Line)),
            ["diet"] = Writes.Json(Commas(Diet)),
            ["allergens"] = Writes.Json(Commas(Allergens)),
            ["ingredients"] = Writes.Json(PerLine(Ingredients)),
            ["tags"] = Writes.Json(Commas(Tags)),
            ["favorite"] = Writes.Json(Favorite),
            ["notes"] = Writes.Json(Blank(Notes)),
            ["servingSize"] = Writes.Json(Blank(ServingSize))
        };
        // With a breakdown, the saved per-serving figures come from the portion arithmetic, and
        // anything typed in the per-serving fields is ignored.
        if (HasBreakdown)
        {
            var portion = Portion();
            fields["caloriesPer100g"] = Writes.Json(Number(CaloriesPer100g));
            fields["kjPer100g"] = Writes.Json(Number(KjPer100g));
            // Rows whose ToNutrient returns null are left out of the saved lists.
            fields["macronutrients"] = Nutrients([.. Macronutrients.Select(r => r.ToNutrient()).OfType<Nutrient>()]);
            fields["micronutrients"] = Nutrients([.. Micronutrients.Select(r => r.ToNutrient()).OfType<Nutrient>()]);
            fields["calories"] = Writes.Json(portion.Calories);
            fields["kj"] = Writes.Json(portion.Kj);
            fields["protein"] = Writes.Json(portion.Protein);
            fields["fat"] = Writes.Json(portion.Fat);
            fields["carbs"] = Writes.Json(portion.Carbs);
        }
        else
        {
            // The per-serving figures as keyed.
            fields["calories"] = Writes.Json(Number(Calories));
            fields["kj"] = Writes.Json(Number(Kj));
            fields["protein"] = Writes.Json(Number(Protein));
            fields["fat"] = Writes.Json(Number(Fat));
            fields["carbs"] = Writes.Json(Number(Carbs));
        }
        return fields;
    }

    /// <summary>The meal's own heating row for an appliance, if it has one.</summary>
    private static Reheat? OwnReheat(Meal? meal, FoodChoice? appliance)
    {
        // With "no appliance" chosen, or no meal yet, there is no stored row to show.
        if (appliance?.Value is not { Length: > 0 } id) return null;
        if (meal is null) return null;
        return meal.Reheating.FirstOrDefault(r => FoodViews.ApplianceOf(r.Appliance)?.Id == id);
    }

    /// <summary>
    /// The heating rows for the save: the meal's own rows, with the row for the sheet's
    /// appliance given the typed text — dropped when nothing is left in it, added when it is
    /// new and has text.
    /// </summary>
    private JsonElement Reheating()
    {
        var current = _before?.Reheating.ToList() ?? [];
        // With no appliance chosen, the stored rows are saved unchanged and the typed text is not
        // used.
        if (Appliance?.Value is not { Length: > 0 } id) return JsonSerializer.SerializeToElement(current, SeedFolder.Json);
        var note = Blank(ReheatText);
        var index = current.FindIndex(r => FoodViews.ApplianceOf(r.Appliance)?.Id == id);
        if (index >= 0)
        {
            var row = current[index] with { Text = note };
            // A row left with no temperature, time or text is removed rather than saved empty.
            if (row.Temp is null && row.Time is null && row.Text is null) current.RemoveAt(index);
            else current[index] = row;
        }
        else if (note is not null)
        {
            // New rows are keyed by the appliance's English name. The id came from the Appliances
            // list, which is built from FoodViews.Appliances, so the lookup finds it.
            current.Add(new Reheat(FoodViews.ApplianceOf(id)!.English, null, null, note));
        }
        return JsonSerializer.SerializeToElement(current, SeedFolder.Json);
    }

    [RelayCommand]
    private async Task Save()
    {
        var title = TitleText.Trim();
        // Only a new meal has its title checked and written. An edit never sends a title field, so
        // the stored title stays as it is.
        if (IsNew)
        {
            if (title.Length == 0) { Message = Loc.T("food.needsTitle"); return; }
            if (_food.Board.MealTitled(title) is not null) { Message = Loc.T("food.titleTaken"); return; }
        }

        var fields = Fields();
        // The timestamp is local time to the minute, in a culture-independent format, e.g.
        // "2024-03-05T14:07".
        var now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        var db = AppServices.SpaceOf(Module.Food).OpenDb();
        try
        {
            var writer = AppServices.SpaceOf(Module.Food).WriterFor(db);
            // Without a writer, the method returns with the sheet still open and no callback run.
            // The finally block still disposes the database.
            if (writer is null) return;
            if (_uid is Guid uid)
            {
                // The modified stamp is written only when SaveAsync reports true.
                if (await Writes.SaveAsync(writer, "meal", uid, _before!, fields))
                    await writer.EditAsync("meal", uid,
                        new Dictionary<string, JsonElement> { ["modified"] = Writes.Json(now) });
            }
            else
            {
                fields["title"] = Writes.Json(title);
                fields["created"] = Writes.Json(now);
                fields["modified"] = Writes.Json(now);
                // The new id is kept, so a second save from the same sheet edits this record
                // instead of adding another.
                _uid = await writer.AddAsync("meal", fields);
            }
        }
        finally
        {
            await db.DisposeAsync();
        }
        // These steps run only after the database has been disposed and the write has finished
        // without throwing.
        LastSaved = _uid;
        IsOpen = false;
        await _saved();
    }

    private static JsonElement Nutrients(IReadOnlyList<Nutrient> list) =>
        JsonSerializer.SerializeToElement(list, SeedFolder.Json);

    /// <summary>A typed number: comma or point as the decimal mark, apostrophes ignored.</summary>
    public static decimal? Number(string? typed) =>
        decimal.TryParse((typed ?? "").Trim().Replace(',', '.').Replace("'", ""),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Whitespace-only text counts as unsaid (null). Anything else is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Empty pieces are dropped, so "vegan, , " gives just ["vegan"].
    /// </summary>
    private static IReadOnlyList<string> Commas(string text) =>
        [.. text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0)];

    /// <summary>
    /// Lines are split on '\n'. Trimming removes a trailing '\r', and blank lines are dropped.
    /// </summary>
    private static IReadOnlyList<string> PerLine(string text) =>
        [.. text.Split('\n').Select(t => t.Trim()).Where(t => t.Length > 0)];

    /// <summary>
    /// The collection is cleared and refilled in place rather than replaced, because the
    /// getter-only collections are bound by the view.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

}
