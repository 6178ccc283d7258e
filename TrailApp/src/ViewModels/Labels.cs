/*
 * Turns stored keys and enum values into display text and keeps the user's own names for modules
 * and module groups. ModuleNames caches the saved names in a static dictionary read from app
 * settings on first use. Of falls back to localized defaults, Set writes through
 * AppSettings.UpdateWhen and refreshes that cache, and Changed fires after a real change or a
 * Reload. Categories maps category ids and enum members to localized labels and builds the picker
 * rows that CategoryChoice and Choice<T> show through ToString.
 */
namespace TrailApp.ViewModels;

using TrailApp.Localization;

using Trail.Engine;
using Trail.Engine.Ledger;
using Trail.Engine.Money;

/// <summary>The user-chosen names of the modules and of the module groups, surviving restart.</summary>
public static class ModuleNames
{
    /// <summary>
    /// Raised after every Reload, but after a Set only when the saved names actually changed.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Set ignores any module not in this list.
    /// </summary>
    public static IReadOnlyList<Module> Renamable { get; } =
    [
        Module.Home, Module.Plan, Module.Shopping, Module.Finance, Module.Para, Module.Food,
        Module.Trips, Module.People, Module.Notfall, Module.Safe, Module.Health,
        Module.Processes, Module.Tickets,
    ];

    /// <summary>
    /// Never edited in place: Reload and Store swap in a fresh copy. Keys are module names as
    /// ToString gives them, or "Group." plus the group name.
    /// </summary>
    private static Dictionary<string, string> _names = Read();   // a module or a group, by its key

    /// <summary>Which group a module sits in.</summary>
    public static ModuleGroup GroupOf(Module module) => module == Module.Tickets ? ModuleGroup.Business : ModuleGroup.Private;

    // What is shown next to a module — the saved name, else its own.
    public static string Of(Module module) => Custom(module.ToString()) ?? Default(module);

    /// <summary>
    /// The "Group." prefix keeps group keys apart from module keys in the same dictionary.
    /// </summary>
    public static string Of(ModuleGroup group) => Custom(GroupKey(group)) ?? Default(group);

    public static string Default(Module module) => Loc.T($"nav.{module}");

    public static string Default(ModuleGroup group) =>
        group == ModuleGroup.Business ? Loc.T("navGroup.business") : Loc.T("navGroup.private");

    // What is typed — empty when left on the default.
    public static string Typed(Module module) => Custom(module.ToString()) ?? "";

    public static string Typed(ModuleGroup group) => Custom(GroupKey(group)) ?? "";

    public static void Set(Module module, string name)
    {
        if (Renamable.Contains(module)) Store(module.ToString(), name, Default(module));
    }

    public static void Set(ModuleGroup group, string name) => Store(GroupKey(group), name, Default(group));

    private static string GroupKey(ModuleGroup group) => $"Group.{group}";

    /// <summary>Takes the names afresh from the settings.</summary>
    public static void Reload()
    {
        _names = Read();
        Changed?.Invoke();
    }

    private static Dictionary<string, string> Read() =>
        new(Services.AppSettings.Load().ModuleNames);

    /// <summary>
    /// A whitespace-only saved value counts as no name, so Of falls back to the default.
    /// </summary>
    private static string? Custom(string key) => _names.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    // An empty name, or one back to the module's own, is no custom name at all.
    private static void Store(string key, string name, string fallback)
    {
        // A null name becomes empty and leads to removal.
        var typed = name?.Trim() ?? "";
        var changed = false;
        // The lambda reports whether it altered the settings. The flag is captured so the event
        // can be raised after the update returns.
        Services.AppSettings.UpdateWhen(settings =>
        {
            var current = settings.ModuleNames.GetValueOrDefault(key);
            // With the default "Finance" and the input " Finance ", the trimmed text equals the
            // fallback, so the entry is removed; changed is true only if an entry existed.
            if (typed.Length == 0 || typed == fallback) changed = settings.ModuleNames.Remove(key);
            else if (current != typed) { settings.ModuleNames[key] = typed; changed = true; }
            // The cache is refreshed from the updated settings before Changed fires, so listeners
            // read the new name.
            if (changed) _names = new(settings.ModuleNames);
            return changed;
        });
        if (changed) Changed?.Invoke();
    }
}

/// <summary>A row in a category picker: the key, plus the label to show.</summary>
public record CategoryChoice(string Id)
{
    /// <summary>
    /// Evaluated on each read, so it follows the current localization.
    /// </summary>
    public string Label => Categories.Label(Id);
    public override string ToString() => Label;
}

public record Choice<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

// The words shown against the record's keys — the records store the key, these are for display.
public static class Categories
{
    /// <summary>
    /// Null or empty gives an empty label; unknown ids are shown as they are.
    /// </summary>
    public static string Label(string id) => id switch
    {
        null or "" => "",
        "housing" => Loc.T("category.housing"),
        "utilities" => Loc.T("category.utilities"),
        "insurance" => Loc.T("category.insurance"),
        "health" => Loc.T("category.health"),
        "transport" => Loc.T("category.transport"),
        "food" => Loc.T("category.food"),
        "household" => Loc.T("category.household"),
        "leisure" => Loc.T("category.leisure"),
        "education" => Loc.T("category.education"),
        "tax" => Loc.T("category.tax"),
        "fees" => Loc.T("category.fees"),
        "savings" => Loc.T("category.savings"),
        "gifts" => Loc.T("category.gifts"),
        "other" => Loc.T("category.other"),
        _ => id,   // one added by hand
    };

    /// <summary>The fixed list plus any category on record — a bill or an envelope.</summary>
    public static IReadOnlyList<CategoryChoice> Choices(IEnumerable<string> inUse)
    {
        // Defaults come first, then in-use ids in their order. Nulls and empty ids are dropped,
        // and ordinal comparison keeps "Food" and "food" as two rows.
        var ids = ExpenseVocabulary.DefaultExpenseCategories.Concat(inUse.OfType<string>().Where(c => c.Length > 0)).Distinct(StringComparer.Ordinal);
        return [.. ids.Select(id => new CategoryChoice(id))];
    }

    /// <summary>
    /// Built once, when the type is first used, so these labels keep the language current at that
    /// moment.
    /// </summary>
    public static IReadOnlyList<Choice<RecurringCadence>> Cadences { get; } =
        [.. Enum.GetValues<RecurringCadence>().Select(c => new Choice<RecurringCadence>(c, Cadence(c)))];

    public static IReadOnlyList<Choice<RecurringStatus>> RecurringStatuses { get; } =
        [.. Enum.GetValues<RecurringStatus>().Select(c => new Choice<RecurringStatus>(c, Status(c)))];
    /// <summary>
    /// Each PurchaseStatus member is labelled through the PurchaseShownStatus member with the same
    /// name; Enum.Parse throws if no member of that name exists.
    /// </summary>
    public static IReadOnlyList<Choice<PurchaseStatus>> PurchaseStatuses { get; } =
        [.. Enum.GetValues<PurchaseStatus>().Select(c => new Choice<PurchaseStatus>(c, Status(Enum.Parse<PurchaseShownStatus>(c.ToString()))))];
    public static IReadOnlyList<Choice<BudgetRhythm>> Rhythms { get; } =
        [.. Enum.GetValues<BudgetRhythm>().Select(c => new Choice<BudgetRhythm>(c, Rhythm(c)))];

    /// <summary>
    /// Resource keys are built from the enum member name, for example "billStatus." plus the member
    /// name.
    /// </summary>
    public static string Status(BillStatus status) => Loc.T($"billStatus.{status}");
    public static string Status(PurchaseShownStatus status) => Loc.T($"purchaseStatus.{status}");
    public static string Status(RecurringStatus status) => Loc.T($"recurringStatus.{status}");
    public static string Cadence(RecurringCadence cadence) => Loc.T($"cadence.{cadence}");
    public static string Rhythm(BudgetRhythm rhythm) => Loc.T($"rhythm.{rhythm}");
}
