using Trail.Engine.Text;

namespace Trail.Engine.Money;

/// <summary>One line of quantities: an item name and how many of it.</summary>
public sealed record Counted(string Name, int Quantity);
