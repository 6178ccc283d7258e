namespace Trail.Engine.Notfall;

/// <summary>The fixed sections of a notfall document, in the order they show (OrderOf counts on it).</summary>
public enum NotfallSection
{
	First,
	Call,
	Care,
	Insurance,
	Money,
	Access,
	Papers,
}
