/*
 * Four attendance states; Tentative is zero and so the default.
 */
namespace TrailApp.ViewModels;

public enum AttendanceKind
{
    Tentative = 0,
    Unanswered = 1,
    Declined = 2,
    Cancelled = 3,
}
