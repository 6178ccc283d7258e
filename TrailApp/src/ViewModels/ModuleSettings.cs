using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Money;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// One entry in the left navigation — a module reduced to its label, icon, and
/// accent color.
/// </summary>
public partial class NavItem : ObservableObject
{
    public Module Module { get; }

    /// <summary>The destination's name as the rail shows it.</summary>
    public string Label => ModuleNames.Of(Module);

    /// <summary>Which group this destination belongs to.</summary>
    public ModuleGroup Group => ModuleNames.GroupOf(Module);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartsGroup))]
    private string? _groupHeader;

    /// <summary>
    /// This is derived from GroupHeader, and the attribute on that field raises its change
    /// notification.
    /// </summary>
    public bool StartsGroup => GroupHeader is not null;

    /// <summary>
    /// True when this destination is the first of its group but another
    /// group's destinations come before it.
    /// </summary>
    [ObservableProperty]
    private bool _startsLaterGroup;

    /// <summary>
    /// Re-raises the naming.
    /// </summary>
    internal void Rename() => OnPropertyChanged(nameof(Label));

    /// <summary>Builds the rail entry for a module, with its icon and accent.</summary>
    public static NavItem Of(Module module) => module switch
    {
        Module.Home     => new(module, "HomeIcon",     "HomeAccentColor"),
        Module.Plan     => new(module, "PlanIcon",     "PlanAccentColor"),
        Module.Para     => new(module, "ParaIcon",     "ParaAccentColor"),
        Module.Shopping => new(module, "ShoppingIcon", "ShoppingAccentColor"),
        Module.Finance  => new(module, "LedgerIcon",   "FinanceAccentColor"),
        Module.Food     => new(module, "FoodIcon",     "FoodAccentColor"),
        Module.Trips    => new(module, "TripsIcon",    "TripsAccentColor"),
        Module.People   => new(module, "PeopleIcon",   "PeopleAccentColor"),
        Module.Tickets    => new(module, "TicketIcon",    "TicketsAccentColor"),
        Module.Notfall    => new(module, "NotfallIcon",   "NotfallAccentColor"),
        Module.Safe       => new(module, "LockIcon",      "SafeAccentColor"),
        Module.Health     => new(module, "HealthIcon",    "HealthAccentColor"),
        Module.Processes  => new(module, "ProcessesIcon", "ProcessesAccentColor"),
        _                 => new(module, "SettingsIcon", "HomeAccentColor"),
    };

    /// <summary>The entry for a module, its icon and accent taken from the application's resources by key.</summary>
    public NavItem(Module module, string icon, string accent)
    {
        Module = module;
        Icon = Resource<Geometry>(icon);
        Accent = Resource<IBrush>(accent);
    }

    /// <summary>
    /// This is get-only, so it is fixed once the item is built and a later theme change does not
    /// update it.
    /// </summary>
    public Geometry? Icon { get; }
    public IBrush? Accent { get; }

    /// <summary>
    /// This yields null when there is no running application, when the key is missing, or when the
    /// resource is not a T, so callers must accept a null Icon or Accent.
    /// </summary>
    private static T? Resource<T>(string key) where T : class =>
        Application.Current?.TryFindResource(key, out var value) == true ? value as T : null;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// True when the module is installed but its add-on is not licensed.
    /// </summary>
    [ObservableProperty]
    private bool _isUnlicensed;

    /// <summary>
    /// Outside the store build the tip reports a missing licence; inside it the tip says the module
    /// is read-only.
    /// </summary>
    public string LockTip =>
        !Platform.Store ? Loc.T("nav.unlicensed") : Loc.T("nav.readOnlyHere");
}

/// <summary>
/// One row in the settings list — a module and whether it is shown in the rail.
/// </summary>
public partial class ModuleChoice : ObservableObject
{
    public ModuleChoice(Module module)
    {
        Module = module;
        // Assigning the backing field skips OnIsShownChanged, so building a row never writes the
        // stored value back.
        _isShown = ShownModules.IsShown(module);
    }

    public Module Module { get; }

    public string Label => ModuleNames.Of(Module);

    /// <summary>
    /// Re-raises the naming.
    /// </summary>
    internal void Rename() => OnPropertyChanged(nameof(Label));

    [ObservableProperty]
    private bool _isShown;

    /// <summary>
    /// Set while a row is being pointed back at the stored value, so that the
    /// refresh itself is not persisted again.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// The toolkit calls this only when the value actually changes, so setting a row to its current
    /// value saves nothing.
    /// </summary>
    partial void OnIsShownChanged(bool value)
    {
        // Without this guard, Refresh would save the value it has just read.
        if (_refreshing) return;

        ShownModules.Set(Module, value);
    }

    /// <summary>Points the row back at the stored value — after something outside the
    /// settings list has changed it.</summary>
    internal void Refresh()
    {
        _refreshing = true;
        IsShown = ShownModules.IsShown(Module);
        _refreshing = false;
    }
}

/// <summary>
/// One editable name — a destination's own, or a group heading.
/// </summary>
public partial class NameChoice : ObservableObject
{
    /// <summary>Set while a row is being pointed back at the stored value, so
    /// that the refresh itself cannot be mistaken for a retyped name.</summary>
    private bool _refreshing;

    /// <summary>A destination's own name; assigning the field skips OnNameChanged, so building
    /// a row writes nothing back.</summary>
    public NameChoice(Module module)
    {
        Module = module;
        Group = ModuleNames.GroupOf(module);
        _name = ModuleNames.Typed(module);
    }

    /// <summary>A group heading's name.</summary>
    public NameChoice(ModuleGroup group)
    {
        Group = group;
        _name = ModuleNames.Typed(group);
    }

    public Module? Module { get; }
    public ModuleGroup Group { get; }
    /// <summary>
    /// Heading rows carry no module, and this null is the only thing that marks them.
    /// </summary>
    public bool IsGroup => Module is null;

    /// <summary>The name as shipped.</summary>
    public string Default => Module is { } m ? ModuleNames.Default(m) : ModuleNames.Default(Group);

    [ObservableProperty]
    private string? _name;

    partial void OnNameChanged(string? value)
    {
        // Without this guard, Refresh would save the value it has just read as a new name typed by
        // the user.
        if (_refreshing) return;

        // A row holds either a module or a group. The module wins when both are set, which is why
        // Group only matters for heading rows.
        if (Module is { } m)
            ModuleNames.Set(m, value);
        else
            ModuleNames.Set(Group, value);
    }

    /// <summary>
    /// Points the row back at the stored value — after something outside the
    /// names list has changed it.
    /// </summary>
    internal void Refresh()
    {
        _refreshing = true;
        // This uses the typed name rather than Default, so a row with no override shows its own
        // value, possibly null, and not the shipped name.
        Name = Module is { } m ? ModuleNames.Typed(m) : ModuleNames.Typed(Group);
        _refreshing = false;
    }
}

/// <summary>One shopping list in the picker, with its chosen state.</summary>
public sealed partial class ShoppingListChoice : ObservableObject
{
    public ShoppingListChoice(ShoppingList list, string name, string count)
    {
        List = list;
        Name = name;
        Count = count;
    }

    public ShoppingList List { get; }
    public string Name { get; }
    public string Count { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>One line in the shopping list — an item together with what it says in print.</summary>
public sealed record ShoppingLineRow(
    ShoppingLine Line, string Title, string Detail, string Price)
{
    public ShoppingItem Item => Line.Item;
    public bool Done => Item.Done;
    /// <summary>
    /// The quantity is formatted with the app's chosen culture, not the thread's culture.
    /// </summary>
    public string QuantityText => Item.Quantity.ToString(Loc.Culture);
    /// <summary>
    /// An empty Detail means no detail is shown; Detail is never expected to be null.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;
    /// <summary>
    /// An empty Price means no price is shown.
    /// </summary>
    public bool HasPrice => Price.Length > 0;
}
