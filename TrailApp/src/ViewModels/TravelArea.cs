/*
 * Travel areas Trips, Excursions, Places and Vehicles; Trips is the default.
 */
namespace TrailApp.ViewModels;

public enum TravelArea
{
    Trips = 0,
    Excursions = 1,
    Places = 2,
    Vehicles = 3,
}
