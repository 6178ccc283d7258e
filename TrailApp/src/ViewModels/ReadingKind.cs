/*
 * Pressure, Body and Glucose, each one lower in value than in HealthTab.
 */
namespace TrailApp.ViewModels;

public enum ReadingKind
{
    Pressure = 0,
    Body = 1,
    Glucose = 2,
}
