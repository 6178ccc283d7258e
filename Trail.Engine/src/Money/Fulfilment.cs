using Trail.Engine.Text;

namespace Trail.Engine.Money;

/// <summary>
/// The shopping-plan arithmetic of order fulfilment, as pure functions: ordered
/// quantities laid against delivered ones, item names matched by folded equality.
/// </summary>
public static class Fulfilment
{
    /// <summary>The counts with repeats summed by folded item name, in first-seen order, keeping the first-seen spelling.</summary>
    public static IReadOnlyList<Counted> SumCounted(IEnumerable<Counted> items)
    {
        // Tracks the keys in the order they are first seen, because the dictionary does not
        // promise to keep insertion order.
        var order = new List<string>();
        var totals = new Dictionary<string, Counted>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Comparison runs on the folded form while the first spelling seen is kept for output;
            // for example "Eggs" 2 followed by "eggs" 3 gives "Eggs" 5.
            var key = CaseFold.Fold(item.Name);
            if (totals.TryGetValue(key, out var running))
            {
                totals[key] = running with { Quantity = running.Quantity + item.Quantity };
            }
            else
            {
                totals[key] = new Counted(item.Name, item.Quantity);
                order.Add(key);
            }
        }

        return [.. order.Select(key => totals[key])];
    }

    /// <summary>The quantities keyed by folded item name, repeats summed.</summary>
    public static IReadOnlyDictionary<string, int> CountsOf(IEnumerable<Counted> items)
    {
        // Keys here are folded names, so callers must fold a name before they look it up.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var key = CaseFold.Fold(item.Name);
            counts[key] = counts.GetValueOrDefault(key) + item.Quantity;
        }

        return counts;
    }

    /// <summary>
    /// What an order still needs once the purchases delivered so far are laid against it:
    /// per item, the ordered quantity less what has been delivered, omitting the items
    /// fully delivered or over-delivered; names match by folded equality.
    /// </summary>
    public static IReadOnlyList<Counted> OutstandingOf(IEnumerable<Counted> ordered, IEnumerable<Counted> delivered)
    {
        var deliveredCounts = CountsOf(delivered);
        var outstanding = new List<Counted>();
        // Ordered repeats are summed first, so the same item split over several lines is compared
        // against the delivered count only once.
        foreach (var line in SumCounted(ordered))
        {
            // An item that was delivered but never ordered is not looked up here, so it adds
            // nothing to the outstanding list. Delivered names are folded the same way as ordered
            // names, so "Milk" delivered settles "milk" ordered. Example: ordered 3, delivered 5,
            // remaining is -2, and the item is dropped.
            var remaining = line.Quantity - deliveredCounts.GetValueOrDefault(CaseFold.Fold(line.Name));
            if (remaining > 0)
            {
                outstanding.Add(new Counted(line.Name, remaining));
            }
        }

        return outstanding;
    }

    /// <summary>
    /// How far an order is delivered: none when nothing was ordered or nothing delivered,
    /// all when nothing is outstanding, some otherwise.
    /// </summary>
    public static FulfilmentState FulfilmentOf(
        IReadOnlyCollection<Counted> ordered,
        IReadOnlyCollection<Counted> delivered) =>
        ordered.Count == 0 || delivered.Count == 0
            ? FulfilmentState.None
            : OutstandingOf(ordered, delivered).Count == 0
                ? FulfilmentState.All
                : FulfilmentState.Some;
}
