/*
 * Food module areas; Dashboard is zero and the default.
 */
namespace TrailApp.ViewModels;

public enum FoodArea
{
    Dashboard = 0,
    Meals = 1,
    Plan = 2,
    Orders = 3,
}
