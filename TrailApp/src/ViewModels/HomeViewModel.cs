/*
 * Builds the home screen's state for today in LoadAsync, which only reads from the store. It first
 * sets the module visibility flags, then opens one database and combines the day period, unpaid
 * bills, tasks and trips into an agenda. From that it fills the schedule, task, bill and meal
 * collections, the shopping summary (using the same database) and the tickets (using a separate
 * business database). Each collection is cleared before it is refilled, and its Has flag is set
 * from the resulting count, so repeated loads never pile up rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Food;
using Trail.Engine.Money;
using Trail.Engine.Plan;
using Trail.Data;
using Trail.Engine;
using TrailApp.Services;

using Loc = TrailApp.Localization.Loc;
using Formats = TrailApp.Localization.Formats;

namespace TrailApp.ViewModels;

/// <summary>
/// The home screen: today's date, schedule, due tasks, open bills, meals, shopping, tickets and the next trip.
/// </summary>
public partial class HomeViewModel : ViewModelBase
{
    /// <summary>
    /// The number of open items named per shopping list; for example, 6 open items show 4 names
    /// plus a "2 more" text.
    /// </summary>
    public const int ShoppingNamed = 4;
    /// <summary>
    /// The cap on ticket rows; any open tickets beyond it are counted in TicketsMore instead of
    /// being listed.
    /// </summary>
    public const int TicketsShown = 8;
    [ObservableProperty] private string heading = "";
    public ObservableCollection<EntryView> Schedule { get; } = new();
    public ObservableCollection<TaskView> Tasks { get; } = new();
    public ObservableCollection<BillView> Bills { get; } = new();
    public ObservableCollection<TodayMealView> Meals { get; } = new();
    public ObservableCollection<HomeTicketView> Tickets { get; } = new();
    public ObservableCollection<HomeShoppingView> Shopping { get; } = new();
    [ObservableProperty] private string nextTrip;
    [ObservableProperty] private string nextTripWhen;
    [ObservableProperty] private string nextTripPath;
    [ObservableProperty] private bool hasSchedule;
    [ObservableProperty] private bool hasTasks;
    [ObservableProperty] private bool hasBills;
    [ObservableProperty] private bool hasMeals;
    [ObservableProperty] private bool hasTickets;
    [ObservableProperty] private bool hasShopping;
    [ObservableProperty] private string ticketsMore = "";
    [ObservableProperty] private bool showsBills = true;
    [ObservableProperty] private bool showsTrip = true;
    [ObservableProperty] private bool showsPlan = true;
    [ObservableProperty] private bool showsQuickLinks = true;
    [ObservableProperty] private bool showsTickets;

    /// <summary>
    /// Reads today's view off the store; nothing is written.
    /// </summary>
    public async Task LoadAsync()
    {
        // Today is a date string: it is compared ordinally against due dates and parsed as
        // "yyyy-MM-dd" further down, so it must keep that format.
        var today = AppServices.Today;
        // Separate roles stay separate: Home may wish them, module visibility still decides.
        ShowsBills = ShownModules.IsShown(Module.Finance);
        ShowsTrip = ShownModules.IsShown(Module.Trips);
        ShowsPlan = ShownModules.IsShown(Module.Plan);
        ShowsQuickLinks = ShownModules.IsShown(Module.Processes);
        await using var db = AppServices.OpenDb();
        var period = await Stores.DayAsync(db, today);

        // An open bill is shown until it carries a payment.
        var billRows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "nodatrail" && r.Family == "bill")
            .Select(r => new { r.Path, r.Json })
            .ToListAsync();
        var bills = BillDue.Unpaid(billRows.Select(r => (r.Path, r.Json)));
        var tasksAll = (await CalendarReads.TasksAsync(db)).Select(t => t.Task).ToList();

        var trips = await Stores.TripsAsync(db, AppServices.Today);

        // Everything below reads this agenda: its overdue and due-today tasks, its bills and its
        // next trip.
        var agenda = Agenda.For(today, period, tasksAll, bills, trips);
        Heading = Formats.DayLong(today);

        Schedule.Clear();
        // Only entries whose kind falls in the "schedule" section, for today alone, are shown, in
        // DayBands day order, each taking its calendar's color.
        if (ShowsPlan)
            foreach (var e in DayBands.InDayOrder(
                (await CalendarReads.EntriesAsync(db, today, today))
                    .Where(e => Plans.SectionOf(e.Entry.Kind) == "schedule"),
                e => e.Entry.Start, e => e.Entry.End))
                Schedule.Add(EntryView.Of(e.Entry) with { Color = e.Calendar?.Color });
        HasSchedule = Schedule.Count > 0;

        Tasks.Clear();
        // Tasks sort by priority rank, then overdue before due today, then by scheduled, due or
        // day date, then by time. An empty time becomes "~", which sorts after any digit ordinally
        // ("09:00" comes before "~"), so untimed tasks come last.
        if (ShowsPlan)
            foreach (var (line, late) in agenda.Overdue.Select(t => (t, late: true))
                .Concat(agenda.DueToday.Select(t => (t, late: false)))
                .OrderBy(x => Trail.Engine.Plan.TaskList.PriorityRank(x.t), Comparer<int>.Default)
                .ThenBy(x => x.late ? 0 : 1, Comparer<int>.Default)
                .ThenBy(x => x.t.Scheduled ?? x.t.Due ?? x.t.Day, StringComparer.Ordinal)
                .ThenBy(x => string.IsNullOrEmpty(x.t.Time) ? "~" : x.t.Time, StringComparer.Ordinal))
                Tasks.Add(TaskViews.Of(line, late));
        HasTasks = Tasks.Count > 0;

        Bills.Clear();
        // At most eight bills are listed; whether the section appears is left to ShowsBills.
        foreach (var bill in agenda.Bills.Take(8))
        {
            // A bill counts as late when its due date sorts ordinally before today, which matches
            // date order only when both dates use the same fixed-width format.
            var late = string.CompareOrdinal(bill.DueDate, today) < 0;
            Bills.Add(new BillView(
                bill.Title, bill.Company, Formats.Money(bill.Amount, bill.Currency),
                late ? Loc.T("home.billLate", Formats.Date(bill.DueDate)) : Loc.T("home.billDue", Formats.Date(bill.DueDate)),
                Late: late)
            { Path = bill.Path });
        }
        HasBills = Bills.Count > 0;

        // Today's food - what the week says today is, persons set apart when there is more
        // than one person to set apart.
        var food = await SpaceReads.FoodAsync(db);
        var mealDay = FoodPlan.Day(food.Board, DateOnly.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // A person is shown next to each meal only when the day has more than one distinct person
        // title, with titles compared case-insensitively, so titles differing only in case count
        // as one.
        var manyPeople = mealDay.Select(m => m.PersonTitle)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        Meals.Clear();
        foreach (var mealRow in mealDay)
            Meals.Add(new TodayMealView(
                PlanWords.Slot(mealRow.Slot), mealRow.MealTitle ?? mealRow.Label ?? "",
                manyPeople ? mealRow.PersonTitle : null, mealRow.Eaten ?? false));
        // Meals are filled whatever the module visibility, but the section is flagged present only
        // when the Food module is shown.
        HasMeals = Meals.Count > 0 && ShownModules.IsShown(Module.Food);

        await LoadShoppingAsync(db);
        await LoadTicketsAsync();

        NextTrip = agenda.NextTrip?.Title;
        NextTripPath = agenda.NextTrip?.Path;
        // The departure is formatted only when the next trip has one; otherwise the field is null.
        NextTripWhen = agenda.NextTrip?.Departure is { } d ? Formats.Date(d) : null;
    }

    /// <summary>
    /// Open tickets, most urgent priority first, then by deadline and stage; the deadline is
    /// shown as "until" when a ticket has one.
    /// </summary>
    private async Task LoadTicketsAsync()
    {
        Tickets.Clear();
        TicketsMore = "";
        // Tickets need both a business workspace and a visible Tickets module; without either, the
        // list stays empty and HasTickets is false.
        ShowsTickets = AppServices.Business != null && ShownModules.IsShown(Module.Tickets);
        if (!ShowsTickets || AppServices.Business is not { } ws)
        {
            HasTickets = false;
            return;
        }
        StoredTickets stored;
        // This business database is separate from the one LoadAsync opened, and it is disposed
        // before any views are built.
        await using (var db = ws.OpenDb())
            stored = await Trail.Data.TicketStore.TicketsAsync(db);

        // Critical ranks 0, High 1 and any other or missing priority 2. Tickets without a deadline
        // use "9999", which places them after dated ones, and ties are broken by stage order.
        var open = stored.Tickets.Select(t => (Uid: t.Uid, Ticket: t.Ticket)).Where(t => stored.IsOpen(t.Ticket))
            .OrderBy(t => t.Ticket.Prio == "Critical" ? 0 : t.Ticket.Prio == "High" ? 1 : 2)
            .ThenBy(t => t.Ticket.Deadline ?? "9999").ThenBy(t => stored.Lists.TicketStages.Order(t.Ticket.Stage)).ToList();
        foreach (var (uid, t) in open.Take(TicketsShown))
        {
            // The subtitle joins the stage label and the "until" deadline with " · ", leaving out
            // any part that is null or blank.
            var bits = new[] { TicketsViewModel.Stage(t.Stage, stored.Lists), t.Deadline is { } d ? Loc.T("tickets.until", Formats.Date(d)) : null };
            Tickets.Add(new HomeTicketView(uid, t.Number ?? "", t.Title, string.Join(" · ", bits.Where(s => !string.IsNullOrWhiteSpace(s))),
                t.Prio is { } p ? TicketsViewModel.PrioLabel(p, stored.Lists) : null));
        }
        HasTickets = Tickets.Count > 0;
        // For example, 11 open tickets with a cap of 8 produce a "3 more" text.
        if (open.Count > TicketsShown) TicketsMore = Loc.T("home.ticketsMore", open.Count - TicketsShown);
    }

    /// <summary>
    /// Uses the caller's database, so it must run before LoadAsync disposes that database.
    /// </summary>
    private async Task LoadShoppingAsync(TrailDb db)
    {
        Shopping.Clear();
        if (ShownModules.IsShown(Module.Shopping))
        {
            var stored = await ShoppingListStore.ShoppingListsAsync(db);
            // Products and offers are loaded only when at least one item is still not done.
            if (stored.Items.Any(i => !i.Done))
            {
                var products = await ProductStore.ProductsAsync(db);
                foreach (var list in stored.Lists)
                {
                    // Each list is resolved to lines against the products and offers, keeping only
                    // lines that are not done; lists with no open lines are skipped.
                    var open = ShoppingLists.Lines(list, stored.Items, products.Products, products.Offers)
                                .Where(l => !l.Item.Done).ToList();
                    if (open.Count == 0) continue;
                    // Quantities above one are put before the title, for example "2× " followed by
                    // the title.
                    var shown = string.Join(", ", open.Take(ShoppingNamed).Select(l => l.Item.Quantity > 1 ? $"{l.Item.Quantity}× {l.Title}" : l.Title));
                    var more = open.Count > ShoppingNamed ? Loc.T("home.shoppingMore", shown, (open.Count - ShoppingNamed).ToString(Localization.Loc.Culture)) : shown;
                    // A list whose name is empty falls back to the localized unnamed label.
                    var heading = ShoppingListStore.Name(list) is { Length: > 0 } name ? name : Localization.Loc.T("shopping.unnamed");
                    Shopping.Add(new HomeShoppingView(list.Id, heading, Loc.T("home.shoppingOpen", open.Count.ToString(Localization.Loc.Culture)), more));
                }
            }
        }
        // When the Shopping module is hidden, the collection stays cleared and this flag is false.
        HasShopping = Shopping.Count > 0;
    }
}
