namespace Trail.Print.Sheets;

/// <summary>The caption over each section, so a brochure swaps its own words in.</summary>
/// <param name="Highlights">The caption over the highlights' band.</param>
/// <param name="Overview">The caption over the descriptive prose.</param>
/// <param name="Cabins">The caption over the cabins.</param>
/// <param name="Facts">The caption over the facts.</param>
/// <param name="Gallery">The caption over the gallery.</param>
/// <param name="Trips">The caption over the programme.</param>
public sealed record ProspectLabels(
    string Highlights,
    string Overview,
    string Cabins,
    string Facts,
    string Gallery,
    string Trips);
