namespace TrailApp.ViewModels;

/// <summary>One row of the home Today panel — a meal from the current week's menu.</summary>
/// <param name="Slot">Breakfast / Lunch / Dinner / Other.</param>
/// <param name="Title">The dish — "Leftover" for a marked leftover meal.</param>
/// <param name="Person">Whose meal, when one is set.</param>
/// <param name="Eaten">Marked eaten — drawn lighter.</param>
public record TodayMealView(string Slot, string Title, string? Person, bool Eaten)
{
    /// <summary>True when the slot is named — slot-less dinners render without the prefix.</summary>
    public bool HasSlot => Slot.Length > 0;

    /// <summary>True when the meal belongs to a named person — drives the avatar chip.</summary>
    public bool HasPerson => Person is not null;
}
