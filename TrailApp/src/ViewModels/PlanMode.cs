/*
 * Plan modes Day, Week, Month, Year and Tasks; Day is the default.
 */
namespace TrailApp.ViewModels;

public enum PlanMode
{
    Day = 0,
    Week = 1,
    Month = 2,
    Year = 3,
    Tasks = 4,
}
