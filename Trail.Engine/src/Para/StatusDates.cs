namespace Trail.Engine.Para;

/// <summary>
/// The Done and Closed dates that belong to a status, along with the rule for
/// keeping them right while the status changes.
/// </summary>
/// <param name="Done">The Done date, or empty.</param>
/// <param name="Closed">The Closed date, or empty.</param>
public sealed record StatusDates(string Done, string Closed)
{
    /// <summary>
    /// Which field belongs to a status, or none when the status has no
    /// date of its own.
    /// </summary>
    public static StatusDateField? DateFieldFor(ParaStatus status) => status switch
    {
        ParaStatus.Done => StatusDateField.Done,
        ParaStatus.Closed => StatusDateField.Closed,
        _ => null
    };

    /// <summary>
    /// What the dates become when the status changes from <paramref name="before"/>
    /// to <paramref name="after"/>.
    ///
    /// Moving into Done or Closed gives that status its date; the date that no
    /// longer applies is taken away in the same step, so that, for instance, a
    /// project that turns out not to be finished any more is not left with a Done
    /// date behind it. A Done date stays when the status moves on to Review.
    /// Moving between any two other statuses changes no date at all.
    ///
    /// A date that is already given is never replaced.
    /// </summary>
    public static StatusDates DatesAfterStatus(StatusDates dates, ParaStatus before, ParaStatus after, string today)
    {
        // Same status in and out changes nothing, even a missing date for that status is not
        // filled.
        if (before == after)
        {
            return dates;
        }
        StatusDates result = dates;
        // Leaving Done for Review keeps the Done date; leaving Done for anything else, or leaving
        // Closed at all, clears the date of the old status.
        if (DateFieldFor(before) is { } going && !IsStillTrue(going, after))
        {
            result = result.With(going, null);
        }
        // Only an empty field is filled, so moving back into Done keeps a Done date that Review
        // kept.
        if (DateFieldFor(after) is { } coming && string.IsNullOrEmpty(result.Get(coming)))
        {
            result = result.With(coming, today);
        }
        // When neither step applied, a fresh copy is returned rather than the same instance, so
        // the result is always a distinct record on a real status change.
        return ReferenceEquals(result, dates) ? dates with { } : result;
    }

    /// <summary>Whether a Done date still stands after the status has moved on to this one.</summary>
    private static bool IsStillTrue(StatusDateField field, ParaStatus after) =>
        field == StatusDateField.Done && after is ParaStatus.Done or ParaStatus.Review;

    private string? Get(StatusDateField field) => field == StatusDateField.Done ? Done : Closed;

    private StatusDates With(StatusDateField field, string? value) =>
        field == StatusDateField.Done ? this with { Done = value } : this with { Closed = value };
}
