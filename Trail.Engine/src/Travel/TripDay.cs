namespace Trail.Engine.Travel;

/// <summary>One day of an itinerary.</summary>
public record TripDay(int Day, string Title, string Note);
