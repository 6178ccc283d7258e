namespace Trail.Engine.Health;

// How often one medication was taken against how often it was due.
public sealed record Adherence(Medication Medication, int Due, int Taken, int Skipped);
