/*
 * Draws a line chart from the Lines property, with dates on x and values on y on one shared scale
 * computed across all lines. Replacing Lines re-renders through AffectsRender, and
 * OnPropertyChanged moves a CollectionChanged subscription from the old list to the new one, so
 * edits to an observable list re-render it too. Render derives the date and value range, draws two
 * axes with min/max labels, then each line's segments and dots. Line colours come from
 * SegmentBrush via each line's ColorKey, while axis and label colours come from theme resources,
 * with gray fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views
{
    /// <summary>
    /// A small line chart: any number of lines on one axis, dated x, a value y,
    /// no axis controls.
    /// </summary>
    public sealed class PriceChart : Control
    {
        public static readonly StyledProperty<IReadOnlyList<PriceChartLine>?> LinesProperty =
            AvaloniaProperty.Register<PriceChart, IReadOnlyList<PriceChartLine>?>(nameof(Lines));

        /// <summary>
        /// Margins that keep the plot clear of the labels: Left holds the value labels and Bottom
        /// holds the date labels.
        /// </summary>
        private const Double Left = 52;
        private const Double Bottom = 20;
        private const Double Top = 8;
        private const Double Right = 8;
        /// <summary>
        /// Radius of the dot drawn at each data point.
        /// </summary>
        private const Double Dot = 3;

        public IReadOnlyList<PriceChartLine>? Lines
        {
            get => GetValue(LinesProperty);
            set => SetValue(LinesProperty, value);
        }

        static PriceChart() => AffectsRender<PriceChart>(LinesProperty);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != LinesProperty) return;
            // Detaching from the old list stops a replaced list from still invalidating this chart
            // and keeping it referenced through the event.
            if (change.OldValue is INotifyCollectionChanged oldLines) oldLines.CollectionChanged -= Redraw;
            if (change.NewValue is INotifyCollectionChanged newLines) newLines.CollectionChanged += Redraw;
        }

        private void Redraw(Object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

        /// <summary>
        /// Under unbounded width the chart asks for 320, and its height is always 170.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) =>
            new(Double.IsInfinity(availableSize.Width) ? 320 : availableSize.Width, 170);

        public override void Render(DrawingContext context)
        {
            // Lines with no points are dropped so they don't affect the range; nothing is drawn if
            // none remain or the control is 60 wide or narrower.
            var lines = (Lines ?? Array.Empty<PriceChartLine>()).Where(l => l.Points.Count > 0).ToList();
            if (lines.Count == 0 || Bounds.Width <= 60) return;

            var all = lines.SelectMany(l => l.Points).ToList();
            var first = all.Min(p => p.Date.DayNumber);
            var last = all.Max(p => p.Date.DayNumber);
            var low = all.Min(p => p.Value);
            var high = all.Max(p => p.Value);
            // A flat range would make Y divide by zero; all values 5 become low 4.5 and high 5.51,
            // so the line sits near mid-height.
            if (high - low < 0.01) { low *= 0.9; high = high * 1.1 + 0.01; }

            var width = Bounds.Width - Left - Right;
            var height = Bounds.Height - Top - Bottom;
            // Days map linearly across the width, so with first 100, last 110 and width 200, day
            // 105 lands at Left + 100; a single day is centred.
            Double X(DateOnly day) => last == first ? Left + width / 2 : Left + (day.DayNumber - first) * width / (last - first);
            // Screen y grows downward, so high maps to Top and low to Top + height.
            Double Y(Double value) => Top + (high - value) * height / (high - low);

            var muted = Brush("TextMutedBrush") ?? Brushes.Gray;
            var axis = new Pen(Brush("LineBrush") ?? Brushes.LightGray, 1);
            context.DrawLine(axis, new Point(Left, Top), new Point(Left, Top + height));
            context.DrawLine(axis, new Point(Left, Top + height), new Point(Left + width, Top + height));

            Label(context, Format(high), new Point(4, Top - 2), muted);
            Label(context, Format(low), new Point(4, Top + height - 12), muted);
            Label(context, TrailApp.Localization.Formats.Date(DateOnly.FromDayNumber(first).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), new Point(Left, Top + height + 4), muted);
            // The end date is right-aligned and skipped for a single day, where it would repeat
            // the start label.
            if (last != first)
            {
                var text = Text(TrailApp.Localization.Formats.Date(DateOnly.FromDayNumber(last).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), muted);
                context.DrawText(text, new Point(Left + width - text.Width, Top + height + 4));
            }

            foreach (var line in lines)
            {
                var stroke = (IBrush?)SegmentBrush.Instance.Convert(line.ColorKey, typeof(IBrush), null, CultureInfo.InvariantCulture) ?? muted;
                var pen = new Pen(stroke, 2);
                // Points are sorted by date so segments join neighbouring days whatever order the
                // list holds.
                var points = line.Points.OrderBy(p => p.Date).Select(p => new Point(X(p.Date), Y(p.Value))).ToList();
                for (var i = 1; i < points.Count; i++)
                    context.DrawLine(pen, points[i - 1], points[i]);
                foreach (var point in points)
                    context.DrawEllipse(stroke, null, point, Dot, Dot);
            }
        }

        /// <summary>A price the way the page shows prices: two decimals, in the user's culture.</summary>
        private static String Format(Double value) => value.ToString("0.00", Loc.Culture);

        /// <summary>A theme brush by resource key, from the same sheet as the colours, so switching theme carries this as well.</summary>
        private static IBrush? Brush(String key) =>
            Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var resource) ? resource as IBrush : null;

        private static FormattedText Text(String text, IBrush brush) =>
            new(text, Loc.Culture, FlowDirection.LeftToRight, Typeface.Default, 11, brush);

        private static void Label(DrawingContext context, String text, Point at, IBrush brush) =>
            context.DrawText(Text(text, brush), at);
    }
}
