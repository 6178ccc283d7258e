/*
 * Three sheet kinds, Document, Booking and Costs; Document is the default.
 */
namespace TrailApp.ViewModels;

public enum SheetKind
{
    Document = 0,
    Booking = 1,
    Costs = 2,
}
