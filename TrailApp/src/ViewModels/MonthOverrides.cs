using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

/// <summary>
/// A calendar month as shown and as held: <paramref name="Month"/> is the month, and
/// <paramref name="Label"/> is what is shown.
/// </summary>
public record MonthChoice(int? Month, string Label)
{
    /// <summary>
    /// The label is what a list control shows when it falls back on ToString.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One cell of either table: which month it stands for and what has been written against it.
/// </summary>
public partial class OverrideCell : ObservableObject
{
    [ObservableProperty] private string text;

    public OverrideCell(int month, string name, string text, Action changed)
    {
        // The field is set directly so the initial text does not count as an edit.
        Month = month; Name = name; this.text = text; _changed = changed;
    }


    public int Month { get; }

    public string Name { get; }
    private Action _changed;

    /// <summary>Whether the cell holds an amount that reads, and so overrides its month.</summary>
    public bool Hit => PostingSheetViewModel.ParseAmount(Text) is not null;


    /// <summary>
    /// Fires on every change of text after construction; the first text is set through the field
    /// and raises nothing.
    /// </summary>
    partial void OnTextChanged(string value) => _changed();
}
