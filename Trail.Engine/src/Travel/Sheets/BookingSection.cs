namespace Trail.Engine.Travel.Sheets;

/// <summary>The sections of a booking sheet, in their order.</summary>
public enum BookingSection
{
    Flight,
    Hotel,
    Transport,
    Excursion,
}

/// <summary>What a booked line (a leg, a room, an excursion) carries beside its own facts.</summary>
public interface IBookingLine
{
    IReadOnlyList<string> Persons { get; }
    BookingChoice Choice { get; }
    bool ChoiceOpen { get; }
    BookingPrice? Price { get; }
    bool Optional { get; }
    BookingState State { get; }
}

/// <summary>How a row of the cost sheet's totals is set: a category subtotal, the strong total, a caveat, or the plan.</summary>
public enum CostSheetEmphasis
{
    Subtotal,
    Strong,
    Caveat,
    Plan,
    Total = Strong,
}
