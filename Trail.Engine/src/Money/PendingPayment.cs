namespace Trail.Engine.Money;

/// <summary>
/// One commitment waiting for its payment, identified by its <see cref="Line"/>.
/// </summary>
public sealed record PendingPayment(int Line, string Date, string Kind, string Text, decimal Amount, string Currency);
