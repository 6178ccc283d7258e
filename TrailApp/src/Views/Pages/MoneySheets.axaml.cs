using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace TrailApp.Views.Pages;

/// <summary>The Money Sheets page: on a wide enough window inside the wide layout, the <c>broadSheet</c> bodies are given a
/// fixed width; otherwise the sheet is left to size itself.</summary>
public partial class MoneySheets : UserControl
{
    /// <summary>The smallest sheet width at which the sheet is pinned; below it the sheet simply fits.</summary>
    public const double RoomyFrom = 1100;
    /// <summary>The largest width the pinned sheet is given, however wide the window grows.</summary>
    public const double RoomyAtMost = 1280;

    public MoneySheets()
    {
        InitializeComponent();
        SizeChanged  += (_, e) => Fit(e.NewSize.Width);
        // Bounds may already hold a width when the page is attached, and the wide ancestor is only
        // reachable once attached.
        AttachedToVisualTree += (_, _) => Fit(Bounds.Width);
    }

    private void Fit(double width)
    {
        // The sheet is pinned only when there is room for it and the page sits inside a layout marked .wide.
        double sheetWidth = Math.Min(RoomyAtMost, width - 160);
        // The sheet is pinned only when sheetWidth reaches RoomyFrom, so a page width of at least
        // 1260 is needed. For example, 1300 gives 1140, which is pinned, while 1400 and wider are
        // capped at 1280.
        bool roomy = sheetWidth >= RoomyFrom
            && this.GetVisualAncestors().OfType<Control>().Any(c => c.Classes.Contains("wide"));
        foreach (var broad in this.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("broadSheet")))
        {
            if (roomy)
                broad.Width = sheetWidth;
            else
                broad.ClearValue(Avalonia.Layout.Layoutable.WidthProperty);
            broad.Classes.Set("roomy", roomy);                        // a style-selectable marker for this layout
        }
    }
}
