using System;
using System.Collections.Generic;
using Trail.Engine.Food;

namespace Trail.Data;

/// <summary>
/// A FoodBoard with stable IDs for durable storage.
/// </summary>
public sealed record StoredFood(
    FoodBoard Board,
    IReadOnlyDictionary<string, Guid> Ids);
