using Trail.Engine.Ledger;
using Trail.Engine.Text;
using Trail.Engine.Travel.Costs;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// Words a block of human-facing text through the trip's own language.
/// </summary>
public abstract class SheetWords
{
    /// <summary>
    /// Translate a sheet string — a label, a heading, a status — into the
    /// trip's language.
    /// </summary>
    public abstract string T(string key, params (string Name, object Value)[] p);

    /// <summary>
    /// Shape a stored ISO date the way the traveller's language writes one.
    /// </summary>
    public abstract string Date(string isoDate);

    /// <summary>
    /// Shape an amount in a currency the way the traveller's language
    /// writes money.
    /// </summary>
    public abstract string Money(decimal amount, string currency);

    /// <summary>
    /// <see cref="Money"/>, but nothing at all when there is no amount to
    /// speak of.
    /// </summary>
    public string MoneyOrNull(decimal? amount, string currency) =>
        amount is { } a ? Money(a, currency) : null;

    /// <summary>
    /// The translated fallback words the cost estimate's labels use.
    /// </summary>
    public EstimateLabelWords EstimateLabels() => new(
        T("itinerary.legJoiner"),
        T("itinerary.unnamedLeg"),
        T("itinerary.unnamedNight"),
        T("itinerary.unnamedStop"));
}
