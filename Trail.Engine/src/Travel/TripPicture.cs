namespace Trail.Engine.Travel;

/// <summary>A photo with its caption.</summary>
public record TripPicture(string Image, string Caption);
