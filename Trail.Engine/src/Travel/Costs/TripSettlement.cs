namespace Trail.Engine.Travel.Costs;

/// <summary>
/// One person's position after the trip: what they paid vs what they actually
/// consumed. Balance &gt; 0 means they are owed; &lt; 0 means they owe.
/// </summary>
public sealed record PersonBalance(string Person, decimal Paid, decimal Owed, decimal Balance);

/// <summary>
/// One net settlement instruction: <see cref="From"/> pays <see cref="To"/>.
/// </summary>
public sealed record Transfer(string From, string To, decimal Amount);

/// <summary>
/// The complete "who owes whom" answer.
/// </summary>
public sealed record TripSettlement(
    IReadOnlyList<PersonBalance> Balances,
    IReadOnlyList<Transfer> Transfers,
    int PayerCount,
    IReadOnlyList<string> UnconvertedCurrencies);
