namespace Trail.Engine.Travel;

using System.Collections.Generic;

/// <summary>
/// A related trip with the numbers of its matched stops
/// </summary>
public sealed record RelatedTrip(Trip Trip, IReadOnlyList<int> Stops);
