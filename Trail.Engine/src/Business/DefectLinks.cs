using Trail.Engine.Tickets;

namespace Trail.Engine.Business;

/// <summary>
/// The defect↔ticket join the journeys page was built for, kept pure: the ticket names a
/// defect by its number in a <c>defect</c> field; the defect names every ticket that touches its
/// release in <c>origins</c> («@151,@152,@153,main_152,#Str_…» — a ticket stamp, PR number, commit
/// or branch, any of which is the ticket by another name). No audit state — the links are
/// <i>derived</i>, the journeys report composes what they find, and what they find and what they
/// don't is the finding (the personal mode never fabricates a link it cannot prove). The keys
/// compare case-blind, the way a person writes them.
/// </summary>
public static class DefectLinks
{
    /// <summary>The defect numbers one ticket's <c>defect</c> field names — separated the way the
    /// rest of publish writes a person's list: commas, semicolons, lines. Blank names none.</summary>
    public static IReadOnlyList<string> Numbers(string? field) =>
        string.IsNullOrWhiteSpace(field)
            ? []
            : field.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Key).Distinct().ToList();

    /// <summary>A number's comparison key — trimmed and case-blind. The single ruling a number is
    /// a number.</summary>
    public static string Key(string number) => number.Trim().ToUpperInvariant();

    /// <summary>The defects a ticket names, in file order — by its <c>defect</c> field's numbers,
    /// and every defect whose <c>origins</c> carry its number. A ticket with no number matches
    /// only by its <c>defect</c> field.</summary>
    public static IReadOnlyList<T> DefectsOf<T>(Ticket ticket, IEnumerable<T> defects, Func<T, Defect> defect)
    {
        // The ticket's own defect field is already split to upper-cased keys, so the lookup below
        // only keys the defect's number; a ticket with no number can still match by this set.
        var named = Numbers(ticket.Defect).ToHashSet();
        // Null disables the origins match, so a ticket with no number never matches a defect by
        // its origins.
        var number = ticket.Number is { } n ? Key(n) : null;
        // Where keeps the defects' input order, and each defect is yielded once even when both
        // sides link it.
        return defects.Where(d =>
            (defect(d).Number is { } dn && named.Contains(Key(dn)))
            || (number is not null && Numbers(defect(d).Origins).Contains(number))).ToList();
    }

    /// <summary>The tickets a defect touches, in reading order — by the defect's <c>origins</c> and
    /// by every ticket's <c>defect</c> field naming the defect. A defect nothing names touches
    /// none: the finding, said the personal mode's way.</summary>
    public static IReadOnlyList<T> TicketsOf<T>(Defect defect, IEnumerable<T> tickets, Func<T, Ticket> ticket)
    {
        // Mirror of DefectsOf: the origins split into keys, matched against each ticket's number.
        var named = Numbers(defect.Origins).ToHashSet();
        var number = defect.Number is { } n ? Key(n) : null;
        // Origins are split on every call per ticket; with n tickets the defect's key is looked up
        // in n freshly split lists.
        return tickets.Where(t =>
            (ticket(t).Number is { } tn && named.Contains(Key(tn)))
            || (number is not null && Numbers(ticket(t).Defect).Contains(number))).ToList();
    }

    /// <summary>The stamps in one <c>defect</c> field the end does not know — the journeys report's
    /// «a defect named here that the end does not know».</summary>
    public static IReadOnlyList<string> Unmatched(string? field, IEnumerable<string> known)
    {
        // OfType drops null entries from known, so a null never becomes a key and never raises in
        // Key.
        var have = known.OfType<string>().Select(Key).ToHashSet();
        // Numbers has already removed duplicates, so each unknown stamp is reported once.
        return Numbers(field).Where(n => !have.Contains(n)).ToList();
    }
}
