/*
 * Six leg modes; Plane is zero and the default, and Other is last.
 */
namespace TrailApp.ViewModels;

public enum LegMode
{
    Plane = 0,
    Train = 1,
    Car = 2,
    Bus = 3,
    Boat = 4,
    Other = 5,
}
