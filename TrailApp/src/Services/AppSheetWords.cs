using System;
using System.Globalization;
using System.Linq;
using TrailApp.Localization;
using Trail.Engine.Travel.Sheets;

namespace TrailApp.Services
{
    /// <summary>Words a printed document is made of — its own headings, labels, and money and dates as a
    /// reader would see them, taken from the app's translations.</summary>
    public sealed class AppSheetWords : SheetWords
    {
        public static AppSheetWords Instance { get; } = new();

        /// <summary>
        /// Picks the ".one" or ".other" wording only when a "count" parameter is given and a ".one"
        /// translation exists; a count of 1 gives ".one", any other count, including 0 or 2.5,
        /// gives ".other".
        /// </summary>
        public override string T(string key, params (string Name, object? Value)[] p)
        {
            var count = p.FirstOrDefault(x => x.Name == "count").Value;
            var word = count is not null && Loc.T("printed." + key + ".one") != "printed." + key + ".one"
                ? key + "." + (Convert.ToDecimal(count, CultureInfo.InvariantCulture) == 1 ? "one" : "other")
                : key;
            var line = Loc.T("printed." + word);
            // A missing translation comes back as its own key, so the bare key is shown instead,
            // and a booking category shows just its last part.
            if (line == "printed." + word) return key.StartsWith("booking.category.", StringComparison.Ordinal) ? key["booking.category.".Length..] : key;
            return p.Length == 0 ? line : string.Format(Loc.Culture, line, p.Select(x => x.Value).ToArray());
        }

        public override string Date(string isoDate) => Formats.Date(isoDate);
        public override string Money(decimal amount, string currency) => Formats.Money(amount, currency);
    }
}
