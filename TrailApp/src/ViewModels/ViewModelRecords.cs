// FILE: src/TrailApp/ViewModels/ViewModelRecords.cs
//
// Small display records shared by the meal / weight / outing view-models.
namespace TrailApp.ViewModels;

using Trail.Engine.Food;

/// <summary>
/// One thing eaten: the Engine <see cref="Meal"/> plus its picture and display lines.
/// <see cref="Picture"/> may be <c>null</c> or a <c>!IsHere</c> view, in which case
/// <see cref="HasPicture"/> is false.
/// </summary>
public sealed record MealCard(
    Meal Meal,
    PictureView? Picture,
    string Chips,        // "" when there are none
    string Figures,
    string? Price,       // null when the line stays hidden
    string Eaten)
{
    public string Title => Meal.Title;
    /// <summary>
    /// A null Picture and a picture that is not here both give false, so the view hides the image
    /// in either case.
    /// </summary>
    public bool HasPicture => Picture?.IsHere == true;
    /// <summary>
    /// Chips uses an empty string rather than null for none, so only its length is checked.
    /// </summary>
    public bool HasChips => Chips.Length > 0;
    /// <summary>
    /// Price stays null to hide the price line, while an empty string would still show it.
    /// </summary>
    public bool HasPrice => Price is not null;
}

/// <summary>One little labeled cell in the figures grid.</summary>
public sealed record FigureCell(string Label, string Value);

/// <summary>One row of the running breakdown; <see cref="IsSub"/> marks a detail row.</summary>
public sealed record BreakdownRow(string Label, string Value, bool IsSub);

/// <summary>One row of the recent-outings ledger.</summary>
public sealed record OutingRow(string When, string Person, string Stars, string? Note)
{
    /// <summary>
    /// Only a null Note hides the note, so an empty note still counts as present.
    /// </summary>
    public bool HasNote => Note is not null;
}
