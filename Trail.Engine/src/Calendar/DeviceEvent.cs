namespace Trail.Engine.Calendar;

// One meeting as a device holds it. Cancelled marks a meeting that has been taken off the
// calendar.
public sealed record DeviceEvent(
    string Uid,
    DateTime Start,
    DateTime End,
    bool AllDay,
    string Title,
    string? Location,
    string Answer,
    bool Cancelled = false,
    string? Url = null,
    string? Notes = null);
