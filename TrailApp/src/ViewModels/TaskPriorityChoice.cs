namespace TrailApp.ViewModels;

/// <summary>One level of the priority control.</summary>
public record TaskPriorityChoice(string Value, string Label);
