/*
 * Six health tabs; Overview is zero and the default.
 */
namespace TrailApp.ViewModels;

public enum HealthTab
{
    Overview = 0,
    Pressure = 1,
    Body = 2,
    Glucose = 3,
    Medication = 4,
    Visits = 5,
}
