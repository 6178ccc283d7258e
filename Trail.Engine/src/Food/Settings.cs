namespace Trail.Engine.Food;

/// <summary>
/// One appliance a reheating question can refer to: its id and its English and German names.
/// </summary>
public sealed record Appliance(string Id, string English, string German);

/// <summary>
/// One card of the reheating-frequency questionnaire: its id, heading and text.
/// </summary>
public sealed record ReheatStep(string Id, string Heading, string Text);
