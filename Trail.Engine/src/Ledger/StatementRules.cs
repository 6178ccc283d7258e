using System.Collections.Generic;
using System.Linq;

namespace Trail.Engine.Ledger
{
    /// <summary>
    /// Which years an account has documents for, and what is recorded for a year without them: the year whose
    /// documents cover it, or that none are needed.
    /// </summary>
    public sealed record StatementYear(
        int Year,
        bool HasDocuments,
        bool CoveredBySet = false,
        int? CoveredBy = null,
        bool NotNeededSet = false,
        bool NotNeeded = false);

    /// <summary>
    /// Which accounts are asked for their year-end statement, and how a year's cover and excuse are judged.
    /// </summary>
    public static class StatementRules
    {
        public static bool OffersStatements(AccountKind kind) => kind is AccountKind.Asset or AccountKind.Liability or AccountKind.Income;

        public static bool Booked(IEnumerable<Posting> postings, Account account, string from, string to) =>
            Balances.PostingsFor(postings, account).Any(p => string.CompareOrdinal(p.Date, from) >= 0 && string.CompareOrdinal(p.Date, to) <= 0);

        /// <summary>
        /// Income accounts count a month as missing only when something was booked in it; assets
        /// and liabilities count every month without a document.
        /// </summary>
        public static bool MonthMissing(AccountKind kind, bool hasDocument, bool bookedInMonth) =>
            !hasDocument && OffersStatements(kind) && (kind != AccountKind.Income || bookedInMonth);

        public static bool YearAsks(IEnumerable<Posting> postings, Account account, int year)
        {
            if (!OffersStatements(account.Kind)) return false;
            // D4 pads the year so dates compare as ordinal strings, e.g. 2024 gives "2024-01-01"
            // to "2024-12-31".
            var start = year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + "-01-01";
            var end = year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + "-12-31";
            if (Booked(postings, account, start, end)) return true;

            // Income accounts are asked only in a year with postings; other kinds are also asked
            // when a balance is still open at year end, so a quiet account holding money still
            // needs its statement.
            return account.Kind != AccountKind.Income && Balances.BalanceAt(postings, account, end) != 0;
        }

        /// <summary>
        /// Where a year's documents live: the cover set by the nearest year at or before it that sets one, or none
        /// when a year with documents of its own comes first.
        /// </summary>
        public static int? CoveredBy(IEnumerable<StatementYear> years, int year)
        {
            // Years are walked newest first from the asked year, so a cover set in 2021 reaches
            // 2022 and 2023 until a year with its own documents or a new cover stops it.
            foreach (var y in years.Where(y => y.Year <= year).OrderByDescending(y => y.Year))
            {
                // A cover set with a null year ends the walk too, which clears a cover carried
                // from earlier years.
                if (y.CoveredBySet) return y.CoveredBy;
                if (y.HasDocuments) return null;
            }
            return null;
        }

        /// <summary>
        /// Whether a year's documents are not needed: what the nearest year at or before it that says so records,
        /// as <see cref="CoveredBy"/> runs, defaulting to needed.
        /// </summary>
        public static bool NotNeeded(IEnumerable<StatementYear> years, int year)
        {
            foreach (var y in years.Where(y => y.Year <= year).OrderByDescending(y => y.Year))
            {
                if (y.NotNeededSet) return y.NotNeeded;
                if (y.HasDocuments) return false;
            }
            return false;
        }

        /// <summary>
        /// The year is missing only once it has ended: "2024" against a today of "2025-03-01"
        /// compares as earlier, while the current year never counts. Today must hold at least four
        /// characters.
        /// </summary>
        public static bool YearMissing(int year, string today, bool asks, bool hasDocuments, bool coverHasDocuments, bool notNeeded) =>
            string.CompareOrdinal(year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture), today[..4]) < 0
            && asks && !hasDocuments && !coverHasDocuments && !notNeeded;
    }
}
