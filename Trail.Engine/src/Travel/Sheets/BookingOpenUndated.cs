namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// A booking line that has no fixed month or date to print against: a constraint
/// window, or an ask relative to a day such as day 1 of the holiday.
/// </summary>
public sealed record BookingOpenUndated : BookingOpenItem
{
    public BookingOpenUndated(BookingSection Section, string Subject, int? Day)
        : base(Section, Subject)
    {
        this.Day = Day;
    }

    /// <summary>
    /// Nullable: a line may carry no day at all.
    /// </summary>
    public int? Day { get; init; }

    /// <summary>
    /// This record declares no positional parameters, so this enables positional patterns like
    /// BookingOpenNoTime's, with Day added third.
    /// </summary>
    public void Deconstruct(out BookingSection Section, out string Subject, out int? Day)
    {
        Section = this.Section;
        Subject = this.Subject;
        Day = this.Day;
    }
}
