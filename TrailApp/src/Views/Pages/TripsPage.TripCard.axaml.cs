/*
 * Builds in code the control tree for one trip card, with every binding resolved against the trip
 * item set as its data context. The title shows either over the picture or, when HasPicture is
 * false, in the text section, so it appears once. Clicking runs OpenTripCommand from the enclosing
 * UserControl's data context and passes the trip item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class TripsPage : UserControl
{
    // ------------------------------------------------------------------
    // Trip cards
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds one trip card: a button holding an optional picture with the
    /// title laid over it, followed by the caption, accent text, title and notes.
    /// </summary>
    internal static Button BuildTripCard()
    {
        var card = new Button();
        card.Classes.Add("card");
        // Adds the "pictured" style class only while HasPicture is true, so styles can tell cards
        // with pictures apart.
        card.BindClass("pictured", new Binding("HasPicture"), null);
        card.MinHeight = 88;
        // The relative source walks up to the nearest UserControl, because the card's own data
        // context is the trip, not the model that holds Trips.
        card.Bind(Button.CommandProperty, new Binding("DataContext.Trips.OpenTripCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A binding with no path passes the whole data context, the trip item, as the command
        // parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel();
        card.Content = content;

        // Picture with the title laid over it
        var pictureBorder = new Border();
        pictureBorder.Classes.Add("cardPicture");
        pictureBorder.Bind(Visual.IsVisibleProperty, new Binding("HasPicture"));
        content.Children.Add(pictureBorder);

        var picturePanel = new Panel();
        pictureBorder.Child = picturePanel;

        var image = new Image();
        image.Bind(Picture.FileProperty, new Binding("Cover.File"));
        // UniformToFill fills the border and crops any overflow instead of leaving empty bands.
        image.Stretch = Stretch.UniformToFill;
        picturePanel.Children.Add(image);

        var pictureTitleBorder = new Border();
        pictureTitleBorder.Classes.Add("pictureTitle");
        picturePanel.Children.Add(pictureTitleBorder);

        var pictureTitle = new TextBlock();
        pictureTitle.Classes.Add("title");
        pictureTitle.TextWrapping = TextWrapping.Wrap;
        // Long titles stop at two lines and end with an ellipsis.
        pictureTitle.MaxLines = 2;
        pictureTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        pictureTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
        pictureTitleBorder.Child = pictureTitle;

        // Text part
        var textPanel = new StackPanel();
        textPanel.Classes.Add("cardText");
        textPanel.Spacing = 4;
        content.Children.Add(textPanel);

        // The star column gives the date caption all leftover width, while the Auto column fits
        // the distance text, 8 px apart.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        textPanel.Children.Add(header);

        var caption = new TextBlock();
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("DateText"));
        header.Children.Add(caption);

        var accent = new TextBlock();
        Grid.SetColumn(accent, 1);
        accent.Classes.Add("small");
        // Binding to the resource observable makes the foreground follow later changes to the
        // AccentBrush resource.
        accent.Bind(TextBlock.ForegroundProperty, accent.GetResourceObservable("AccentBrush"));
        accent.Bind(TextBlock.TextProperty, new Binding("DistanceText"));
        header.Children.Add(accent);

        var title = new TextBlock();
        title.Classes.Add("title");
        title.TextWrapping = TextWrapping.Wrap;
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The "!" negates HasPicture, so this title shows only when the picture's overlaid title
        // is hidden.
        title.Bind(Visual.IsVisibleProperty, new Binding("!HasPicture"));
        textPanel.Children.Add(title);

        var notes = new TextBlock();
        notes.Classes.Add("muted");
        notes.Classes.Add("small");
        notes.TextWrapping = TextWrapping.Wrap;
        notes.Bind(TextBlock.TextProperty, new Binding("Notes"));
        // Hides the notes when they are null or empty.
        notes.Bind(Visual.IsVisibleProperty, new Binding("Notes")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        textPanel.Children.Add(notes);

        return card;
    }
}
