using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Data;
using Trail.Engine;
using Trail.Ui;

namespace TrailApp.ViewModels;

/// <summary>
/// The consolidated home screen with Trip / Shopping / Bills /
/// Tasks / Meals / Tickets sections.
/// </summary>
public partial class HomeViewModel : ViewModelBase
{
    public HomeViewModel()
    {
    }

    // ---- Trip ----

    [ObservableProperty] private bool _showsTrip;
    [ObservableProperty] private string _nextTrip = "";
    [ObservableProperty] private string _nextTripWhen = "";

    // ---- Shopping ----

    [ObservableProperty] private bool _hasShopping;
    /// <summary>
    /// Kept in step with HasShopping by whoever fills it; the flag is not derived from the count.
    /// </summary>
    public ObservableCollection<HomeShoppingView> Shopping { get; } = [];

    // ---- Bills ----

    [ObservableProperty] private bool _showsBills;
    [ObservableProperty] private bool _hasBills;
    public ObservableCollection<BillView> Bills { get; } = [];

    // ---- Tasks ----

    [ObservableProperty] private bool _hasTasks;
    public ObservableCollection<TaskView> Tasks { get; } = [];

    // ---- Meals ----

    [ObservableProperty] private bool _hasMeals;
    public ObservableCollection<TodayMealView> Meals { get; } = [];

    // ---- Tickets ----

    [ObservableProperty] private bool _showsTickets;
    [ObservableProperty] private bool _hasTickets;
    public ObservableCollection<HomeTicketView> Tickets { get; } = [];

    // ---- Open Tickets ----

    [ObservableProperty] private string _ticketsMore = "";
}

/// <summary>A Shopping row for the Home snapshot — no Kanban glyphs, just a name + count.</summary>
public sealed partial class HomeShoppingView : ViewModelBase
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _count = "";   // "3 items" / "1 item"
    [ObservableProperty] private string _items = "";   // " · eggs · toilet paper · milk"
}

/// <summary>An Open-ticket row for the Home snapshot.</summary>
public sealed partial class HomeTicketView : ViewModelBase
{
    public HomeTicketView()
    {
    }

    /// <summary>
    /// A single space, not empty, means "no number"; HasPrio relies on the same convention for
    /// Prio.
    /// </summary>
    [ObservableProperty] private string _number = " ";    // " 42 " or " "
    [ObservableProperty] private string _prio   = " "; // "顺" or " "
    [ObservableProperty] private string _title  = "";
    [ObservableProperty] private string _meta   = ""; // "#42 · 顺 · Edit Forum"

    public long   TicketId { get; init; }
    public bool   IsMove   { get; init; }

    /// <summary>
    /// Only the exact single-space string means no priority; an empty string counts as having one.
    /// </summary>
    public bool   HasPrio => Prio is not " ";
}

/// <summary>A Tasks row for the Home snapshot — an open task.</summary>
public sealed partial class TaskView : ViewModelBase
{
    public TaskView()
    {
    }

    [ObservableProperty] private string _priority = "";   // "①" highest · "②" · "③" lowest
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private string? _about;
    [ObservableProperty] private string _when = " ";
}

/// <summary>A due-bill row for the Home snapshot.</summary>
public sealed partial class BillView : ViewModelBase
{
    public BillView()
    {
    }

    [ObservableProperty] private string _title = "";        // "⚙ Printer"
    [ObservableProperty] private string _when = "";         // "tomorrow" · "in 3d" · "2026-05-18"
    [ObservableProperty] private string _amount = "";       // "$649.00" — empty when no ledger row matched
}

/// <summary>A Meals row for the Home snapshot — slot, title, an optional
/// person and whether the meal has been eaten.</summary>
public sealed partial class TodayMealView : ViewModelBase
{
    public TodayMealView()
    {
    }

    [ObservableProperty] private string _slot = ""; // 🍽 + wall-clock
    [ObservableProperty] private string _title = "";     // Name column's content
    [ObservableProperty] private string? _person;
    /// <summary>
    /// Computed from Person, so it changes with Person only if the generated setter also notifies
    /// for HasPerson.
    /// </summary>
    public bool HasPerson => !string.IsNullOrEmpty(Person);
    [ObservableProperty] private bool _eaten;
}
