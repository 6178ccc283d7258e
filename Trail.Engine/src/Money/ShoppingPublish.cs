using Trail.Engine.Ledger;
using Trail.Engine.Plan;

namespace Trail.Engine.Money;

/// <summary>
/// What it takes to put the shopping list onto the device's reminders,
/// and to tick an item off the list from one
/// </summary>
public static class ShoppingPublish
{
    public const string Scheme = "selvorio://shopping/";

    /// <summary>
    /// The mark an item carries on the device
    /// </summary>
    public static string Key(Guid item) => $"{item:N}";

    /// <summary>A notes line that marks a reminder as an item of a list</summary>
    public static string MarkerLine(string key) => Travel.TripPublish.MarkerPrefix + Scheme + Uri.EscapeDataString(key);

    /// <summary>The item a reminder is marked one of</summary>
    public static string? KeyOf(string url, string notes) => TaskPublish.KeyOf(url, notes, Scheme);

    /// <summary>
    /// The reminders a client keeps on the device
    /// </summary>
    /// <remarks>
    /// Only the undone items — a ticked item is off the list.
    /// </remarks>
    public static IReadOnlyList<PublishedReminder> Reminders(IEnumerable<ShoppingLine> lines, Func<ShoppingLine, string?>? detail = null)
    {
        List<PublishedReminder> reminders = [];
        reminders.AddRange(lines.Where(l => !l.Item.Done && l.Title.Trim().Length > 0).Select(line =>
        {
            // The key is the item id in 32 hex digits without dashes, so TickedThere can find the
            // item again.
            var key = Key(line.Item.Id);
            var note = detail?.Invoke(line) ?? line.Item.Note.Trim();
            // The marker line always comes last, after a blank line when there is a note, so the
            // key is found however the note reads.
            var notes = string.Join("\n", note.Length > 0 ? [note, "", MarkerLine(key)] : [MarkerLine(key)]);
            // A quantity above one is put in front of the title, as in "3× Milk".
            var title = line.Item.Quantity > 1 ? $"{line.Item.Quantity}× {line.Title.Trim()}" : line.Title.Trim();
            return new PublishedReminder(key, title, Due: null, Priority: 0, Notes: notes) { Scheme = Scheme, Address = AppLink.ModuleUrl("Shopping") };
        }));

        return reminders;
    }

    /// <summary>
    /// The items the device has ticked off
    /// </summary>
    public static IReadOnlyList<ShoppingItem> TickedThere(IEnumerable<ShoppingLine> lines, IEnumerable<ReminderOnDevice> there)
    {
        // Ordinal comparison fits because keys are always the lowercase hex form written by Key.
        var ticked = there.Where(r => r.Completed).Select(r => r.Reminder.Key).ToHashSet(StringComparer.Ordinal);
        List<ShoppingItem> items = [];
        // Items already done are left out so a tick on the device is taken once.
        items.AddRange(lines.Select(l => l.Item).Where(i => !i.Done && ticked.Contains(Key(i.Id))));
        return items;
    }
}
