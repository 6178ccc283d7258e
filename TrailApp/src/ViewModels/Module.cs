/*
 * Fourteen modules numbered zero to thirteen; Home is the default and Settings is last.
 */
namespace TrailApp.ViewModels;

public enum Module
{
    Home = 0,
    Plan = 1,
    Processes = 2,
    Para = 3,
    Finance = 4,
    Food = 5,
    Trips = 6,
    People = 7,
    Tickets = 8,
    Notfall = 9,
    Safe = 10,
    Shopping = 11,
    Health = 12,
    Settings = 13,
}
