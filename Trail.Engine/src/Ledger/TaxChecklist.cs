using System;
using System.Collections.Generic;
using System.Linq;

namespace Trail.Engine.Ledger
{
    /// <summary>
    /// An account a year's checklist asks for, with where its papers are and whether any are missing. Which accounts
    /// are asked, and the rules a cover and an excuse are judged by, live in <see cref="StatementRules"/>.
    /// </summary>
    public sealed record TaxLine(
        Account Account,
        bool Certificate,
        int? CoveredBy,
        bool HasDocuments,
        bool CoverHasDocuments,
        bool NotNeeded,
        bool Missing)
    {
        /// <summary>Where the year's statement is – its own filing or the year it is covered by.</summary>
        public bool IsThere => HasDocuments || CoverHasDocuments;
    }

    public static class TaxChecklist
    {
        /// <summary>
        /// The lines in account-number order, one for each account that is asked for the year or has documents filed
        /// in it. A line covered by another line follows that line; a line whose cover is not among the lines stays
        /// where it sorts, and lines not placed otherwise come last.
        /// </summary>
        public static IReadOnlyList<TaxLine> Lines(
            IEnumerable<Account> accounts,
            IEnumerable<Posting> postings,
            int year,
            string today,
            Func<int, IReadOnlyList<StatementYear>> yearsOf)
        {
            // Postings are materialised once because each account below scans them again.
            var list = postings as IReadOnlyList<Posting> ?? postings.ToList();
            bool has(int number) => yearsOf(number).Any(y => y.Year == year && y.HasDocuments);
            var ordered = new List<TaxLine>();
            foreach (var account in accounts.Where(a => StatementRules.OffersStatements(a.Kind)))
            {
                var own = has(account.Number);
                var asked = StatementRules.YearAsks(list, account, year);
                // An account is skipped only when it is neither asked nor has documents of its own
                // for the year.
                if (!asked && !own) continue;
                var years = yearsOf(account.Number);
                var cover = StatementRules.CoveredBy(years, year);
                var coverHas = cover is { } c && has(c);
                var notNeeded = StatementRules.NotNeeded(years, year);
                ordered.Add(new TaxLine(account, account.Kind == AccountKind.Income, cover, own, coverHas, notNeeded,
                    StatementRules.YearMissing(year, today, asked, own, coverHas, notNeeded)));
            }
            // Sorting first keeps both roots and the lines under each root in account-number
            // order.
            ordered = ordered.OrderBy(l => l.Account.Number).ToList();

            var placed = new List<TaxLine>();
            // Roots are lines with no cover, or whose cover is not a line this year; each root is
            // followed at once by the lines it covers.
            foreach (var line in ordered.Where(l => l.CoveredBy is not { } cover || ordered.All(o => o.Account.Number != cover)))
            {
                placed.Add(line);
                placed.AddRange(ordered.Where(o => o.CoveredBy == line.Account.Number && o != line));
            }
            // Lines whose cover is itself a covered line are not picked up by the loop above and
            // are appended here in number order.
            placed.AddRange(ordered.Where(l => !placed.Contains(l)));
            return placed;
        }
    }
}
