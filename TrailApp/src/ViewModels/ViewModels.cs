/*
 * Supplies view-model objects for a retirement comparison table: plan choices shown by their
 * label, formatted cells with negative and reference flags, checkable comparison choices that call
 * a shared callback when their check state changes, and rows whose kind drives heading, part,
 * total and emphasis flags. A row can hand its ledger line to an open callback through a generated
 * command.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Ledger;

namespace TrailApp.ViewModels;

public sealed record RetirementPlanChoice(Guid Uid, string Label)
{
    public override string ToString()
    {
        return Label;
    }
}

public sealed record RetirementCell(string Text, bool Negative, bool Reference = false);

public sealed partial class RetirementCompareChoice : ObservableObject
{
    private readonly Action changed;

    public RetirementCompareChoice(Guid uid, string label, Action changed)
    {
        // Assigned before IsChecked, because setting IsChecked to true raises OnIsCheckedChanged,
        // which calls changed during construction.
        this.changed = changed;
        Uid = uid;
        Label = label;
        IsChecked = true;
    }

    public Guid Uid { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool isChecked;

    partial void OnIsCheckedChanged(bool value)
    {
        changed();
    }
}

public sealed partial class RetirementRowItem : ObservableObject
{
    private readonly Action<RetirementLine> open;

    public RetirementRowItem(RetirementRowKind kind, string label,
        IReadOnlyList<RetirementCell> cells, RetirementLine? line = null,
        Action<RetirementLine>? open = null, bool marked = false)
    {
        // Holds null when no callback is passed; CanOpen and Open both check for that.
        this.open = open!;
        Kind = kind;
        Label = label;
        Cells = cells;
        Line = line;
        IsMarked = marked;
    }

    public RetirementRowKind Kind { get; }

    public string Label { get; }

    [ObservableProperty]
    private IReadOnlyList<RetirementCell> cells;

    public RetirementLine? Line { get; }

    public bool IsHeading => Kind == RetirementRowKind.Heading;

    public bool IsPart => Kind == RetirementRowKind.Part;

    /// <summary>
    /// Result and Total rows both count as totals, so a Result row sets both IsTotal and IsResult.
    /// </summary>
    public bool IsTotal => Kind is RetirementRowKind.Result or RetirementRowKind.Total;

    public bool IsResult => Kind == RetirementRowKind.Result;

    public bool StartsPage { get; init; }

    public bool IsStrong => Kind is RetirementRowKind.Heading or RetirementRowKind.Result or RetirementRowKind.Total;

    public bool IsMarked { get; }

    /// <summary>
    /// Part rows get a left indent of 18; every other kind gets none.
    /// </summary>
    public Thickness Indent => new(Kind == RetirementRowKind.Part ? 18 : 0, 0, 0, 0);

    public bool CanOpen => Line is not null && open is not null;

    [RelayCommand]
    private void Open()
    {
        var line = Line;
        if (line is not null)
        {
            open?.Invoke(line);
        }
    }
}
