// FILE: src/TrailApp/ViewModels/FoodChoice.cs
namespace TrailApp.ViewModels;

/// <summary>One ComboBox choice — the stored Value plus the shown Label.</summary>
public record FoodChoice(string Value, string Label)
{
    /// <summary>
    /// ToString returns Label so a ComboBox without an item template shows the label, not the
    /// record text.
    /// </summary>
    public override string ToString() => Label;
}
