/*
 * Builds the controls for the trips page detail views. Each nested class has a static Build that
 * returns a new control on every call. Texts and images are bound by property name (Label, Value,
 * ContentPath, Caption, HasCaption) or to the item itself. The bindings resolve against whatever
 * DataContext the host gives the control, so the controls are built empty and fill in once that
 * context is set. PhotoPanel supplies the wrapping panel that lays out the photo thumbnails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Trail.Data;
using Trail.Ui;

namespace TrailApp.Views.Pages;

public partial class TripsPage : UserControl
{
    // ---------------------------------------------------------------------
    // Fact row: muted label on the left, selectable value on the right.
    // ---------------------------------------------------------------------
    private sealed class FactRow
    {
        public static Control Build()
        {
            // The Auto column sizes to the label's text, and the * column gives the value whatever
            // width remains. A long value therefore wraps within its column instead of pushing the
            // label aside.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing     = 12,
                Margin            = new Thickness(0, 3, 0, 3)
            };

            grid.Children.Add(new TextBlock
            {
                Classes = { "muted", "small", "factLabel" },
                [!TextBlock.TextProperty] = new Binding("Label")
            });

            // A selectable block lets the user copy the value. Its wrapping depends on the bounded
            // * column.
            var value = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("Value")
            };
            // Without this the value would default to column 0 and overlap the label.
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            return grid;
        }
    }

    // ---------------------------------------------------------------------
    // Paragraph: the item itself shown as wrapped prose.
    // ---------------------------------------------------------------------
    private sealed class Paragraph
    {
        public static Control Build()
        {
            // A Binding with no path binds to the DataContext itself, so the item is shown
            // directly, for example a plain string.
            return new TextBlock
            {
                Classes      = { "prose" },
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 2, 0, 2),
                [!TextBlock.TextProperty] = new Binding()
            };
        }
    }

    // ---------------------------------------------------------------------
    // Section: bold heading followed by soft, wrapped text.
    // ---------------------------------------------------------------------
    private sealed class Section
    {
        public static Control Build()
        {
            var sp = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };

            sp.Children.Add(new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.TextProperty] = new Binding("Label")
            });

            sp.Children.Add(new TextBlock
            {
                Classes      = { "soft", "small", "prose" },
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("Value")
            });
            return sp;
        }
    }

    // ---------------------------------------------------------------------
    // Items panel for the photo list.
    // ---------------------------------------------------------------------
    private sealed class PhotoPanel
    {
        public static Panel Build()
        {
            // Thumbnails flow left to right with 10-unit gaps in both directions. At a width of
            // 530, two 250-wide thumbs fit per row (250 + 10 + 250 = 510), and the third starts a
            // new row.
            return new WrapPanel
            {
                ItemSpacing = 10,
                LineSpacing = 10
            };
        }
    }

    // ---------------------------------------------------------------------
    // Photo thumbnail control. One per recent photo: a rounded picture
    // bound to the photo's file and an optional caption below it.
    // ---------------------------------------------------------------------
    private sealed class PhotoThumb
    {
        public static Control Build()
        {
            // The fixed width keeps thumbnails uniform in the wrap panel and bounds how wide the
            // caption can wrap.
            var sp = new StackPanel { Width = 250, Spacing = 4 };

            var imgBorder = new Border
            {
                Height          = 165,
                CornerRadius    = new CornerRadius(6),
                ClipToBounds    = true,
                Background      = (IBrush)Application.Current!.FindResource("RaisedBrush")!
            };
            // UniformToFill keeps the aspect ratio and crops the overflow. A 400x400 photo scales
            // to 250x250, then the Border clips it to 165 high.
            var img = new Image
            {
                Stretch = Stretch.UniformToFill,
                [!Picture.FileProperty] = new Binding("ContentPath")
            };
            imgBorder.Child = img;
            sp.Children.Add(imgBorder);

            // When HasCaption is false the caption is hidden and takes no space in the stack.
            var caption = new TextBlock
            {
                Classes     = { "muted", "small" },
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("Caption"),
                [!Visual.IsVisibleProperty] = new Binding("HasCaption")
            };
            sp.Children.Add(caption);
            return sp;
        }
    }
}
