using Trail.Data;
using Trail.Engine;
using Trail.Engine.Food;

namespace TrailApp.ViewModels;

/// <summary>One entry as the plan reading page prints it.</summary>
/// <param name="Stars">Printed to the right of the line once rated.</param>
public sealed record PlanEntryView(MealEntry Entry, string Title, string Slot, bool IsEaten, string Stars, bool Leftovers)
{
    /// <summary>
    /// Entries with no meal title are plain note or text lines.
    /// </summary>
    public bool IsMeal => Entry.MealTitle is not null;

    public bool HasSlot => Slot.Length > 0;

    public bool HasStars => Stars.Length > 0;

    /// <summary>The entry's note, if it has one.</summary>
    public string? Note => Entry.Note;

    /// <summary>
    /// An empty note still counts as present, because only null hides it.
    /// </summary>
    public bool HasNote => Note is not null;
}
