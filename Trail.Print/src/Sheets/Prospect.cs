using System.Collections.Generic;
using Trail.Engine.Text;

namespace Trail.Print.Sheets;

/// <summary>One document's worth of prospect: the vessel's prose, picture, cabins, facts, gallery and programme.</summary>
/// <remarks>
/// Cabins, facts, gallery and programme each arrive already ordered; the renderer does not re-sort.
/// </remarks>
/// <param name="Title">The vessel's title.</param>
/// <param name="Description">The one-sentence how-it-opens line.</param>
/// <param name="Meta">The word chain ready to be joined with <c>·</c>.</param>
/// <param name="Hero">The single picture.</param>
/// <param name="Highlights">The synopsis's own sentences.</param>
/// <param name="Overview">Blocks in the order the source arrived, never grouped out of it.</param>
/// <param name="Cabins">The cabin rows.</param>
/// <param name="Facts">Every labelled fact, in reading order.</param>
/// <param name="Gallery">In the order the gallery's image list gave them; may be empty.</param>
/// <param name="Trips">In page order; may be empty.</param>
/// <param name="Labels">One caption per section.</param>
/// <param name="Caveat">The footnote.</param>
/// <param name="Footer">The footer line.</param>
public sealed record Prospect(
    string Title,
    string Description,
    IReadOnlyList<string> Meta,
    ProspectPicture Hero,
    IReadOnlyList<string> Highlights,
    IReadOnlyList<ProseBlock> Overview,
    IReadOnlyList<ProspectCabin> Cabins,
    IReadOnlyList<ProspectFact> Facts,
    IReadOnlyList<ProspectPicture> Gallery,
    IReadOnlyList<ProspectTrip> Trips,
    ProspectLabels Labels,
    string Caveat,
    string Footer);
