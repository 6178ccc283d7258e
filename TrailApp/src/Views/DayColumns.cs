using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace TrailApp.Views;

/// <summary>
/// The Days tab's column set: 1, 4 or 7 equal columns, picked from the available width — seven when
/// each can keep Narrowest, four when each can keep one and a half times that, else one. Children are
/// measured at the column width; MeasureOverride reports the real height of all rows. Unconstrained
/// width measures as seven columns of Narrowest.
/// </summary>
public sealed class DayColumns : Panel
{
    public static readonly StyledProperty<double> NarrowestProperty =
        AvaloniaProperty.Register<DayColumns, double>(nameof(Narrowest), 140);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<DayColumns, double>(nameof(Spacing), 10);

    static DayColumns()
    {
        AffectsMeasure<DayColumns>(NarrowestProperty, SpacingProperty);
    }

    int _columns = 1;

    /// <summary>The narrowest a column may be in the seven-column layout.</summary>
    public double Narrowest { get => GetValue(NarrowestProperty); set => SetValue(NarrowestProperty, value); }

    /// <summary>The gap between columns and between rows.</summary>
    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    public static int ColumnsFor(double width, double narrowest, double spacing)
    {
        // Unconstrained is the seven-column layout too.
        if (double.IsInfinity(width)) return 7;
        // With width 1050 and spacing 10, (1050 - 60) / 7 is about 141.4, which is at least 140,
        // so seven columns.
        if ((width - spacing * 6) / 7 >= narrowest) return 7;
        // Four columns need each to be one and a half times Narrowest; width 900 gives (900 - 30)
        // / 4 = 217.5 against 210.
        if ((width - spacing * 3) / 4 >= narrowest * 1.5) return 4;
        return 1;
    }

    /// <summary>
    /// Spacing sits only between columns, so there are _columns - 1 gaps.
    /// </summary>
    double ColumnWidth(double width) => (width - Spacing * (_columns - 1)) / _columns;

    protected override Size MeasureOverride(Size available)
    {
        _columns = ColumnsFor(available.Width, Narrowest, Spacing);
        // An unconstrained width measures each child at Narrowest, because ColumnWidth of infinity
        // would be meaningless.
        double width = double.IsInfinity(available.Width) ? Narrowest : ColumnWidth(available.Width);
        double height = 0, rowHeight = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(width, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            // A row closes on its last column or on the last child, so a short final row still
            // adds its height.
            if (i % _columns == _columns - 1 || i == Children.Count - 1)
            {
                // Spacing is added only in front of rows after the first, so no gap goes above the
                // top row.
                height += rowHeight + (height > 0 ? Spacing : 0);
                rowHeight = 0;
            }
        }
        return new Size(double.IsInfinity(available.Width)
            ? width * _columns + Spacing * (_columns - 1) : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // The column count is worked out again from the final width, because it can differ from
        // the width given to measure.
        _columns = ColumnsFor(final.Width, Narrowest, Spacing);
        double width = ColumnWidth(final.Width);
        double top = 0;
        for (int start = 0; start < Children.Count; start += _columns)
        {
            var row = Children.Skip(start).Take(_columns).ToList();
            // Every cell in a row gets the height of the tallest cell, which matches the row
            // heights summed in MeasureOverride.
            double rowHeight = row.Max(c => c.DesiredSize.Height);
            for (int i = 0; i < row.Count; i++)
                row[i].Arrange(new Rect(i * (width + Spacing), top, width, rowHeight));
            top += rowHeight + Spacing;
        }
        return final;
    }
}
