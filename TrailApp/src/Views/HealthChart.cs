/*
 * Turns Lines and Marks into a drawing at render time, with nothing cached between frames. Render
 * drops series without points and maps each point's Unix-second timestamp and value into the plot
 * area left inside fixed margins. It then draws the axes, the low and high value labels, the first
 * and last date labels, the dashed mark lines, and each series with its legend entry. Brushes are
 * looked up by resource key in the current theme, with a fixed fallback for each. Size never
 * depends on the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views;

/// <summary>
/// The Health tab's plot: one or more dated series on a shared time axis, each mark drawn as a dashed
/// horizontal line. Drawn in code from the theme's brushes: labels in TextMuted, axes in Line, marks in
/// LineStrong, each series in its own brush, with a legend under the axis.
/// </summary>
public sealed class HealthChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<HealthChartLine>?> LinesProperty =
        AvaloniaProperty.Register<HealthChart, IReadOnlyList<HealthChartLine>?>(nameof(Lines));

    public static readonly StyledProperty<IReadOnlyList<decimal>?> MarksProperty =
        AvaloniaProperty.Register<HealthChart, IReadOnlyList<decimal>?>(nameof(Marks));

    public IReadOnlyList<HealthChartLine>? Lines { get => GetValue(LinesProperty); set => SetValue(LinesProperty, value); }
    public IReadOnlyList<decimal>? Marks { get => GetValue(MarksProperty); set => SetValue(MarksProperty, value); }

    static HealthChart()
    {
        // Changing either property only redraws, because the measured size ignores the data.
        AffectsRender<HealthChart>(LinesProperty, MarksProperty);
    }

    /// <summary>
    /// Pixel margins around the plot area. Left holds the value labels and Bottom holds the dates
    /// and the legend. Dot is the radius of each point marker.
    /// </summary>
    const double Left = 40, Bottom = 40, Top = 8, Right = 8, Dot = 2.5;

    /// <summary>
    /// Height is always 200. Width fills the space offered, or 320 when the width is unconstrained.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 320 : availableSize.Width, 200);

    public override void Render(DrawingContext context)
    {
        var lines = Lines?.Where(l => l.Points.Count > 0).ToList() ?? [];
        // Draws nothing when no series has points or when the control is no wider than its two
        // side margins.
        if (lines.Count == 0 || Bounds.Width <= Left + Right) return;

        var points = lines.SelectMany(l => l.Points).ToList();
        var goals = Marks ?? [];
        // The value range covers the points and every mark, so no mark sits off the chart.
        long first = points.Min(p => p.At).ToUnixTimeSeconds();
        long last = points.Max(p => p.At).ToUnixTimeSeconds();
        var values = points.Select(p => (double)p.Value).Concat(goals.Select(m => (double)m)).ToList();
        // Pads the range by 3% and rounds outward. For example, values 80 to 90 give floor(77.6) =
        // 77 and ceil(92.7) = 93.
        double low = Math.Floor(values.Min() * 0.97), high = Math.Ceiling(values.Max() * 1.03);
        // Keeps the Y divisor from being zero. With every value at 0, low and high are both 0, so
        // the range becomes -1 to 1.
        if (high - low < 1) { low -= 1; high += 1; }

        double width = Bounds.Width - Left - Right, height = Bounds.Height - Top - Bottom;
        // When all points share one timestamp, they are centred to avoid dividing by zero.
        double X(DateTimeOffset at) => last == first
            ? Left + width / 2 : Left + (at.ToUnixTimeSeconds() - first) * width / (last - first);
        // Higher values get smaller Y, because screen coordinates grow downward.
        double Y(double value) => Top + (high - value) * height / (high - low);

        var muted = Brush("TextMutedBrush") ?? Brushes.Gray;
        var axis = new Pen(Brush("LineBrush") ?? Brushes.LightGray);
        context.DrawLine(axis, new Point(Left, Top), new Point(Left, Top + height));
        context.DrawLine(axis, new Point(Left, Top + height), new Point(Left + width, Top + height));
        Label(context, Format(high), new Point(4, Top - 2), muted);
        Label(context, Format(low), new Point(4, Top + height - 12), muted);
        Label(context, Formats.DayShort(points.Min(p => p.At).ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture)), new Point(Left, Top + height + 4), muted);
        // The end date is skipped when it equals the start date, so the two labels never overlap.
        if (last != first)
        {
            var date = Text(Formats.DayShort(points.Max(p => p.At).ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture)), muted);
            context.DrawText(date, new Point(Left + width - date.Width, Top + height + 4));
        }

        // Mark lines are dashed: 4 pixels drawn, 3 skipped.
        var grey = new Pen(Brush("LineStrongBrush") ?? Brushes.Gray) { DashStyle = new DashStyle([4, 3], 0) };
        foreach (var m in goals)
            context.DrawLine(grey, new Point(Left, Y((double)m)), new Point(Left + width, Y((double)m)));

        // Each series with its dots, then its legend entry under the axis.
        double legendAt = Left;
        foreach (var line in lines)
        {
            // A series names its brush by resource key. An unknown key falls back to the muted
            // label brush.
            var brush = Brush(line.Brush) ?? muted;
            var pen = new Pen(brush, 1.5);
            // Points are sorted by time so the segments run left to right whatever order they
            // arrive in.
            var polyline = line.Points.OrderBy(p => p.At).Select(p => new Point(X(p.At), Y((double)p.Value))).ToList();
            for (int i = 1; i < polyline.Count; i++) context.DrawLine(pen, polyline[i - 1], polyline[i]);
            foreach (var point in polyline) context.DrawEllipse(brush, null, point, Dot, Dot);

            var legend = Text(line.Name, muted);
            context.DrawEllipse(brush, null, new Point(legendAt + 4, Top + height + 28), 4, 4);
            context.DrawText(legend, new Point(legendAt + 12, Top + height + 21));
            // The next entry starts after this label plus 28 pixels, which covers the 12-pixel dot
            // offset and a gap.
            legendAt += legend.Width + 28;
        }
    }

    // Axis values as whole numbers in the UI culture.
    static string Format(double value) => value.ToString("0", TrailApp.Localization.Loc.Culture);

    /// <summary>
    /// Returns null when no application exists, the key is missing or the resource isn't a brush,
    /// so callers can pick their own fallback.
    /// </summary>
    static IBrush? Brush(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var resource)
            ? resource as IBrush : null;

    static FormattedText Text(string text, IBrush brush) =>
        new(text, TrailApp.Localization.Loc.Culture, FlowDirection.LeftToRight, Typeface.Default, 11, brush);

    static void Label(DrawingContext context, string text, Point at, IBrush brush) =>
        context.DrawText(Text(text, brush), at);
}
