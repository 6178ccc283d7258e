using Trail.Engine.Ledger;
using Trail.Engine.Text;

namespace Trail.Engine.Travel.Costs;

/// <summary>
/// Who owes whom on a trip, and what each expense estimate holds out of each listed person. The
/// settlement aggregates the two exact sums per person before it rounds, so no row of it multiplies a
/// rounded share by a count.
/// </summary>
public static class Settlements
{
    /// <summary>
    /// Computes who owes whom. For each booking that is not cancelled, the amount — zero
    /// when refunded — is converted into the trip's currency with the stated rates and
    /// added to the payer's <c>Paid</c>, and — split among the booking's
    /// <c>ForTitles</c> (or among the trip's participants when a booking has none) —
    /// added to each of those people's <c>Owed</c>. A booking whose currency has no rate
    /// is skipped and its currency listed as missing.
    /// The balances come back ordered by descending balance, every participant and every
    /// payer or beneficiary included.
    /// </summary>
    public static TripSettlement Compute(
        IReadOnlyList<TravelBooking> bookings,
        IReadOnlyList<string> participants,
        string currency,
        IReadOnlyList<StatedRate> rates)
    {
        var paid = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        var owed = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        var missingRatesToCurrency = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var booking in bookings)
        {
            if (booking.Status == BookingStatus.Cancelled)
            {
                continue;
            }

            // A refunded booking counts as zero.
            var amount = booking.Status == BookingStatus.Refunded ? 0 : booking.Amount;
            // A refund already became zero above, so only a booking with no amount at all is left
            // out here.
            if (amount is null)
            {
                continue;
            }

            var lineCurrency = TripCostTotalsCalculator.LineCurrency(booking, currency);
            // An unconvertible booking is dropped from both Paid and Owed, so the balances stay
            // consistent with each other, and its currency is reported instead.
            if (TripCostTotalsCalculator.RateFor(lineCurrency, currency, rates) is not { } unitRate)
            {
                missingRatesToCurrency.Add(lineCurrency);
                continue;
            }

            var value = amount.Value * unitRate;
            if (!string.IsNullOrEmpty(booking.PayerTitle))
            {
                paid[booking.PayerTitle] = paid.GetValueOrDefault(booking.PayerTitle) + value;
            }

            // Duplicated names in ForTitles are not merged, so a person listed twice owes two
            // shares.
            var forWhom = booking.ForTitles.Count > 0 ? booking.ForTitles : participants;
            if (forWhom.Count == 0)
            {
                continue;
            }

            // The share stays unrounded; rounding happens once per person after all bookings are
            // summed.
            var share = value / forWhom.Count;
            foreach (var person in forWhom)
            {
                owed[person] = owed.GetValueOrDefault(person) + share;
            }
        }

        // Names are merged by ordinal comparison, so titles differing only in case become separate
        // people here.
        var balances = participants
            .Concat(paid.Keys)
            .Concat(owed.Keys)
            .Distinct(StringComparer.Ordinal)
            .Select(person =>
            {
                // The exact sums are rounded on their own, and the rounded balance is
                // their difference.
                var paidTotal = Balances.RoundCents(paid.GetValueOrDefault(person));
                var owedTotal = Balances.RoundCents(owed.GetValueOrDefault(person));
                return new PersonBalance(
                    person,
                    paidTotal,
                    owedTotal,
                    Balances.RoundCents(paidTotal - owedTotal));
            })
            .OrderByDescending(b => b.Balance)
            .ToList();

        // This runs after sorting, so the index chosen below refers to the ordered list.
        AbsorbRoundingResidual(balances);

        return new TripSettlement(
            balances,
            TransfersFor(balances),
            paid.Values.Count(v => v > 0m),
            missingRatesToCurrency.ToArray());
    }

    /// <summary>
    /// The exact sums rounded on their own can leave a residual of a few centimes;
    /// absorb it into the largest balance so the balances sum to exactly zero.
    /// No-op when the balances already sum to zero, or when the residual is too
    /// large to be a rounding artefact.
    /// </summary>
    private static void AbsorbRoundingResidual(List<PersonBalance> balances)
    {
        var residual = Balances.RoundCents(balances.Sum(b => b.Balance));
        // An empty list sums to zero, so the count check only guards the indexing below.
        if (residual == 0m || balances.Count == 0)
        {
            return;
        }

        // One centime of drift per balance is the most rounding can explain; anything
        // beyond that is a real imbalance, and hiding it is wrong.
        if (Math.Abs(residual) > 0.01m * balances.Count)
        {
            return;
        }

        var largestIndex = 0;
        for (var i = 1; i < balances.Count; i++)
        {
            // The comparison uses ">=" so that among equal magnitudes the last one wins.
            if (Math.Abs(balances[i].Balance) >= Math.Abs(balances[largestIndex].Balance))
            {
                largestIndex = i;
            }
        }

        var largest = balances[largestIndex];
        // Subtracting the residual makes the balances sum to exactly zero.
        balances[largestIndex] = largest with { Balance = Balances.RoundCents(largest.Balance - residual) };
    }

    // Pairs creditors with debtors in balance order; each transfer is rounded to cents.
    private static IReadOnlyList<Transfer> TransfersFor(IReadOnlyList<PersonBalance> balances)
    {
        // Both lists keep the descending balance order, so the largest creditor is paired first,
        // and debtors run from the smallest debt to the largest.
        List<(string Person, decimal Amount)> creditors = [.. balances.Where(b => b.Balance > 0m).Select(b => (b.Person, b.Balance))];
        List<(string Person, decimal Amount)> debtors = [.. balances.Where(b => b.Balance < 0m).Select(b => (b.Person, -b.Balance))];
        List<Transfer> transfers = [];
        var c = 0;
        var d = 0;
        // Each pass settles at least one side in full, so the loop ends after at most creditors
        // plus debtors passes.
        while (c < creditors.Count && d < debtors.Count)
        {
            var amount = Balances.RoundCents(Math.Min(creditors[c].Amount, debtors[d].Amount));
            if (amount > 0m)
            {
                transfers.Add(new Transfer(debtors[d].Person, creditors[c].Person, amount));
                creditors[c] = (creditors[c].Person, Balances.RoundCents(creditors[c].Amount - amount));
                debtors[d] = (debtors[d].Person, Balances.RoundCents(debtors[d].Amount - amount));
            }

            // Half a centime of rest counts as settled.
            if (creditors[c].Amount <= 0.005m)
            {
                c += 1;
            }

            if (debtors[d].Amount <= 0.005m)
            {
                d += 1;
            }
        }

        return transfers;
    }

    /// <summary>
    /// What each person is held to by the planned expense estimates: the amount of each
    /// estimate split among its listed people and rounded to cents, item by item.
    /// <paramref name="participants"/> are the trip's roster — they get a row even when none
    /// of its estimates names them. The planning total sums the shares in the trip's currency;
    /// a share in another currency only marks the row.
    /// </summary>
    public static IReadOnlyList<PersonShare> PerPerson(
        IEnumerable<ItemEstimate> estimates,
        IReadOnlyList<string> participants,
        string currency)
    {
        // The roster's own title spelling wins over an estimate's; a name only an estimate
        // names keeps its title's first spelling. Names group by the case fold.
        var byKey = new Dictionary<string, (string Person, List<PersonShareItem> Items, decimal? PlanningTotal, bool HasOtherCurrency)>(StringComparer.Ordinal);
        var order = new List<string>();

        // Registers a name under its folded key the first time it is seen, preserving first-seen
        // order; the roster runs first so its spelling is kept.
        string Touch(string name)
        {
            var key = CaseFold.Fold(name);
            if (!byKey.ContainsKey(key))
            {
                byKey[key] = (name, [], null, false);
                order.Add(key);
            }

            return key;
        }

        foreach (var name in participants)
        {
            Touch(name);
        }

        var budgetCurrency = CaseFold.Fold(currency);
        foreach (var item in Estimates.Planned(estimates))
        {
            // Keyed by the case fold so the same person named twice in one estimate counts once;
            // the last spelling is the one recorded.
            var people = new OrderedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var person in item.Persons)
            {
                people[CaseFold.Fold(person)] = person;
            }

            if (people.Count == 0)
            {
                continue;
            }

            // Each share is rounded on its own, so shares may not add back to the amount: 100
            // split three ways gives 33.33 each, or 99.99 in total.
            var share = Balances.RoundCents(item.Amount / people.Count);
            foreach (var name in people.Values)
            {
                var key = Touch(name);
                var entry = byKey[key];
                entry.Items.Add(new PersonShareItem(
                    item.Source,
                    item.Label,
                    item.Category,
                    share,
                    item.Currency,
                    item.Amount,
                    people.Count,
                    item.Cost.Unit));
                // An estimate with no currency is taken to be in the trip's currency.
                if (item.Currency is null || CaseFold.Fold(item.Currency) == budgetCurrency)
                {
                    // The running total is rounded at every step; its first same-currency share
                    // turns it from null into a number.
                    entry.PlanningTotal = Balances.RoundCents(entry.PlanningTotal.GetValueOrDefault() + share);
                }
                else
                {
                    entry.HasOtherCurrency = true;
                }

                // The entry is a value tuple, so its changed fields must be written back; the
                // Items list is shared and already holds the new item.
                byKey[key] = entry;
            }
        }

        var shares = new List<PersonShare>();
        shares.AddRange(order.Select(key => byKey[key])
            .Select(e => new PersonShare(e.Person, e.Items, e.PlanningTotal, e.HasOtherCurrency)));
        return shares;
    }

    /// <summary>
    /// Whether the persons an expense names differ from the trip's participants, compared
    /// by the case fold. An empty list means the whole group.
    /// </summary>
    public static bool NamesSomebodyElse(IReadOnlyList<string> persons, IReadOnlyList<string> participants)
    {
        if (persons.Count == 0)
        {
            return false;
        }

        var names = persons.Select(CaseFold.Fold).ToHashSet(StringComparer.Ordinal);
        var trip = participants.Select(CaseFold.Fold).ToHashSet(StringComparer.Ordinal);
        // The persons and the roster are compared as sets, so duplicates and order do not matter.
        return names.Count != trip.Count || names.Any(name => !trip.Contains(name));
    }
}
