/*
 * Builds parts of the food page in code: data templates for the main view model and for each meal
 * card, plus an accent brush. Each template ignores the item it is given and builds a new control
 * tree. The bindings in that tree resolve once the item becomes the control's DataContext.
 * Colours, brushes and sizes come from resources looked up by key through SetFromResource. A meal
 * card is a button whose command lives on the page's view model and whose parameter is the card's
 * own data item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    /// <summary>
    /// A missing key is skipped silently, so the property keeps its default or any value set
    /// earlier.
    /// </summary>
    private void SetFromResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        if (this.TryFindResource(key, out var value))
            target.SetValue(property, value);
    }

    private SolidColorBrush CreateAccentBrush()
    {
        var brush = new SolidColorBrush();
        SetFromResource(brush, SolidColorBrush.ColorProperty, "FoodAccentColor");
        return brush;
    }

    private IDataTemplate CreateMealCardTemplate()
    {
        // Passing true lets the template's controls be recycled for other cards. Bindings keep
        // this working because no card data is copied in when the tree is built.
        return new FuncDataTemplate<MealCard>((card, _) => BuildMealCard(), true);
    }

    private IDataTemplate CreateMainTemplate()
    {
        return new FuncDataTemplate<MainViewModel>((vm, _) => BuildMainContent(), true);
    }

    private Control BuildMealCard()
    {
        var button = new Button();
        button.Classes.Add("mealCard");
        // The card's DataContext is the MealCard, so the command is found by climbing to the
        // nearest enclosing UserControl and reading its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.Food.OpenMealCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A binding with no path passes the MealCard itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel();
        button.Content = content;

        var pictureFrame = new Border
        {
            CornerRadius = new CornerRadius(14, 14, 0, 0),
            ClipToBounds = true
        };
        content.Children.Add(pictureFrame);

        var band = new Panel();
        pictureFrame.Child = band;
        SetFromResource(band, Layoutable.HeightProperty, "PictureBandHeight");
        SetFromResource(band, Panel.BackgroundProperty, "RaisedBrush");

        var photo = new Image();
        band.Children.Add(photo);
        photo.Bind(Picture.FileProperty, new Binding("Meal.PhotoPath"));
        photo.Stretch = Stretch.UniformToFill;
        // When HasPhoto is false the photo is hidden, leaving only the band's raised background.
        photo.Bind(Visual.IsVisibleProperty, new Binding("HasPhoto"));

        var shade = new Border();
        band.Children.Add(shade);
        shade.VerticalAlignment = VerticalAlignment.Bottom;
        shade.Padding = new Thickness(12, 18, 12, 8);
        SetFromResource(shade, Border.BackgroundProperty, "PictureShadeBrush");

        var title = new TextBlock();
        shade.Child = title;
        title.Classes.Add("title");
        SetFromResource(title, TextBlock.ForegroundProperty, "OnPictureBrush");
        title.TextWrapping = TextWrapping.Wrap;
        // Wrapping together with MaxLines = 2 and the ellipsis keeps long names to two lines on
        // the picture.
        title.MaxLines = 2;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Bind(TextBlock.TextProperty, new Binding("Name"));

        var details = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(12, 10, 12, 12)
        };
        content.Children.Add(details);

        var subtitle = new TextBlock();
        details.Children.Add(subtitle);
        subtitle.Classes.Add("small");
        subtitle.Classes.Add("soft");
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // MinHeight keeps the line's height when Subtitle is empty, so cards stay aligned.
        subtitle.MinHeight = 16;

        var figure = new TextBlock();
        details.Children.Add(figure);
        figure.Classes.Add("small");
        figure.Classes.Add("figure");
        figure.Bind(TextBlock.TextProperty, new Binding("CaloriesText"));
        // The tooltip text is looked up once, from the localization key, when the card is built.
        ToolTip.SetTip(figure, new LocExtension("food.perServing").ProvideValue(null!));

        var highlight = new TextBlock();
        details.Children.Add(highlight);
        highlight.Classes.Add("small");
        highlight.FontWeight = FontWeight.SemiBold;
        highlight.Bind(TextBlock.TextProperty, new Binding("ProteinText"));
        // The protein line appears only when HasProtein is true.
        highlight.Bind(Visual.IsVisibleProperty, new Binding("HasProtein"));

        var tags = new TextBlock();
        details.Children.Add(tags);
        tags.Classes.Add("muted");
        tags.Classes.Add("small");
        tags.TextTrimming = TextTrimming.CharacterEllipsis;
        tags.Bind(TextBlock.TextProperty, new Binding("Tags"));

        return button;
    }
}
