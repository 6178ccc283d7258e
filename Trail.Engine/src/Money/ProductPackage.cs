using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

/// <summary>A format of a product, like six eggs or one kilo of bananas.</summary>
public sealed record ProductPackage(string Id, int Count, decimal Size, ProductUnit Unit, string Label = "");
