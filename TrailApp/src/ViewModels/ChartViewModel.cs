using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

/// <summary>
/// One bar — a period label, the total count over it, and its breakdown into segments.
/// </summary>
public sealed record ColumnView(string Label, string Total, IReadOnlyList<SegmentView> Segments);

/// <summary>
/// One legend entry — a bucket given its colour.
/// </summary>
public sealed record LegendItem(string Label, string ColorKey);

/// <summary>
/// One "N + label" headline figure.
/// </summary>
public sealed record FigureView(string Value, string Label);

/// <summary>
/// A bar chart, shown as one card.
/// </summary>
public sealed partial class ChartViewModel : ObservableObject
{
    /// <summary>
    /// Called with this chart whenever a filter choice changes outside filling; the owner decides
    /// how the chart is redrawn.
    /// </summary>
    private readonly Action<ChartViewModel> _rebuild;

    public ChartViewModel(string title, bool ofDefects, Action<ChartViewModel> rebuild)
    {
        _rebuild = rebuild;
        Title = title;
        OfDefects = ofDefects;
        // The collections are created once and never replaced, so bindings hold on to them; a
        // redraw must clear and refill them rather than assign new ones.
        Columns = new ObservableCollection<ColumnView>();
        Legend = new ObservableCollection<LegendItem>();
        Types = new ObservableCollection<FilterChoice<string>>();
        Impacts = new ObservableCollection<FilterChoice<string>>();
        Years = new ObservableCollection<FilterChoice<int?>>();
        Owners = new ObservableCollection<FilterChoice<string>>();
        Modules = new ObservableCollection<FilterChoice<string>>();
    }

    public string Title { get; }
    public bool OfDefects { get; }
    /// <summary>
    /// Always the opposite of OfDefects, so a chart shows either defects or tickets, never both.
    /// </summary>
    public bool OfTickets => !OfDefects;

    public ObservableCollection<ColumnView> Columns { get; }

    public ObservableCollection<LegendItem> Legend { get; }

    public ObservableCollection<FilterChoice<string>> Types { get; }

    public ObservableCollection<FilterChoice<string>> Impacts { get; }

    public ObservableCollection<FilterChoice<int?>> Years { get; }

    public ObservableCollection<FilterChoice<string>> Owners { get; }

    public ObservableCollection<FilterChoice<string>> Modules { get; }

    /// <summary>
    /// Whether this chart's rows store an impact.
    /// </summary>
    public bool OffersImpact { get; init; }

    /// <summary>
    /// These stay null until the lists are filled and a choice is set; a rebuild may run before
    /// that only if Filling is left clear.
    /// </summary>
    [ObservableProperty] private FilterChoice<string> _type;
    [ObservableProperty] private FilterChoice<string> _impact;
    [ObservableProperty] private FilterChoice<int?> _fromYear;
    [ObservableProperty] private FilterChoice<string> _owner;
    [ObservableProperty] private FilterChoice<string> _module;

    /// <summary>
    /// Whether the chart found nothing to draw, so the card says so.
    /// </summary>
    [ObservableProperty] private bool _isEmpty;

    /// <summary>
    /// True while filter lists are wired but not final — keeps each filter's own rebuild quiet
    /// until every list has settled and every chart has its choice.
    /// </summary>
    internal bool Filling { get; set; }

    /// <summary>
    /// Each filter change redraws only this chart, through the callback given at construction.
    /// While Filling is set, setting a choice leaves the chart as it is, so whoever fills the lists
    /// must clear Filling and call the rebuild once itself.
    /// </summary>
    partial void OnTypeChanged(FilterChoice<string> value) { if (!Filling) _rebuild(this); }
    partial void OnImpactChanged(FilterChoice<string> value) { if (!Filling) _rebuild(this); }
    partial void OnFromYearChanged(FilterChoice<int?> value) { if (!Filling) _rebuild(this); }
    partial void OnOwnerChanged(FilterChoice<string> value) { if (!Filling) _rebuild(this); }
    partial void OnModuleChanged(FilterChoice<string> value) { if (!Filling) _rebuild(this); }
}
