/*
 * Ten place types from Country through Excursion; Country is the default.
 */
namespace TrailApp.ViewModels;

public enum PlaceType
{
    Country = 0,
    State = 1,
    City = 2,
    Accommodation = 3,
    Fnb = 4,
    Landmark = 5,
    Location = 6,
    PhotoSpot = 7,
    Vehicle = 8,
    Excursion = 9,
}
