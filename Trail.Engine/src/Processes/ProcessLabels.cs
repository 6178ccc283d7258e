namespace Trail.Engine.Processes;

// The labels above the two lanes — not in the archive vocabulary, which is about storage
// and knows of nothing but calling, bags and dropper. A flow reads "order → cart", not
// "call → bag". Missing data is the default.
public sealed record ProcessLabels(string Process, string Input, string Output)
{
	// The widest any of the three should grow — a narrow diagram cannot afford more, and
	// the engine declares it so the website never has to import a test helper to know it.
	public const int Longest = 24;

	public static ProcessLabels Default { get; } = new("", "", "");

	/// <summary>
	/// Null parts become empty strings and surrounding whitespace is dropped, so " cart " and
	/// "cart" give equal records. Length is not checked against Longest here.
	/// </summary>
	public static ProcessLabels Of(string process, string input, string output) =>
		new((process ?? "").Trim(), (input ?? "").Trim(), (output ?? "").Trim());
}
