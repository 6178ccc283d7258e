/*
 * Presents a business list entry as an editable row: the constructor copies its fields into
 * properties, observable where the user edits them, and ToEntry builds a fresh entry from the
 * edits.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Business;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

public sealed partial class ListEntryRow : ObservableObject
{
    public ListEntryRow(ListEntry entry, int inUse, bool marksFinished, bool marksSkip,
        System.Collections.Generic.IReadOnlyList<ListColorChoice> colors, bool ofDefects = false)
    {
        Value = entry.Value;
        InUse = inUse;
        OfDefects = ofDefects;
        MarksFinished = marksFinished;
        MarksSkip = marksSkip;
        Colors = colors;
        Label = entry.Label ?? "";
        // A null colour key matches the choice keyed "", and with no match the first choice is
        // used, so colors must not be empty.
        Color = colors
            .FirstOrDefault(c => c.Key == (entry.Color ?? "")) ?? colors[0];
        Finished = entry.Finished;
        Skip = entry.Skip;
    }

    public string Value { get; }
    public int InUse { get; }

    public bool OfDefects { get; }
    public bool HasInUse => InUse > 0;
    /// <summary>
    /// Empty for zero; otherwise the localized count, worded for defects when OfDefects is set.
    /// </summary>
    public string InUseText => InUse == 0 ? "" : OfDefects
        ? Loc.T("businessLists.inUseDefects", InUse)
        : Loc.T("businessLists.inUse", InUse);

    public bool MarksFinished { get; }

    public bool MarksSkip { get; }

    public System.Collections.Generic.IReadOnlyList<ListColorChoice> Colors { get; }

    [ObservableProperty]
    public partial string Label { get; set; }

    [ObservableProperty]
    public partial ListColorChoice Color { get; set; }

    [ObservableProperty]
    public partial bool Finished { get; set; }

    [ObservableProperty]
    public partial bool Skip { get; set; }

    public Trail.Engine.Business.ListEntry ToEntry()
    {
        // Empty keys and blank labels become null, and the flags stay only where the row marks
        // them.
        string? color = Color?.Key is { Length: > 0 } c ? c : null;
        return new Trail.Engine.Business.ListEntry(Value,
            string.IsNullOrWhiteSpace(Label) ? null : Label.Trim(), color,
            MarksFinished && Finished, MarksSkip && Skip);
    }
}

public sealed record class ListColorChoice(string Key, string Label);
