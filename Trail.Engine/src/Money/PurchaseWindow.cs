using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

public static partial class Purchases
{
    /// <summary>How many days a bill may lie either side of its purchase's day and still be reckoned against it.</summary>
    public const int WindowDays = 60;

    /// <summary>
    /// Whether a bill's day lies within <see cref="WindowDays"/> of the purchase's day. A day that is
    /// missing or does not read rules nothing out.
    /// </summary>
    public static bool WithinWindow(string? billDay, string? purchaseDay) =>
        IsoDays.ParseTitle(billDay) is not { } bill || IsoDays.ParseTitle(purchaseDay) is not { } purchase
        || Math.Abs(IsoDays.DaysBetween(purchase, bill)) <= WindowDays;
}
