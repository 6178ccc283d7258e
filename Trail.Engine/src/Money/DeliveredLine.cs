/*
 * Records a delivered line's name and a quantity that defaults to one.
 */
namespace Trail.Engine.Money;

public sealed record DeliveredLine(string Name, int Quantity = 1);
