using Trail.Engine.Travel;

namespace TrailApp.ViewModels;

/// <summary>A payment as a list row, with its title, detail and amount as shown.</summary>
public sealed record PaymentRow(TripPayment Payment, string Title, string Detail, string Amount);
