/*
 * Builds in code a clickable card for one money list entry, whose data context is that entry. Its
 * text fields and visibility flags bind to the entry's own properties. The card's commands are
 * found on the enclosing UserControl's view model through PageViewModelBinding. Fixed captions get
 * their text from SetLocalized.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;
using Trail.Domain;

namespace TrailApp.Views.Pages;

public partial class MoneyLists : UserControl
{
    private Control BuildMoneyCard()
    {
        var card = new Button();
        card.Classes.Add("moneyCard");
        card.Bind(Button.CommandProperty, PageViewModelBinding("Money.Lists.OpenCommand"));
        // A Binding with no path targets the current data context, so the open command receives
        // the whole entry as its parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());

        // Column 0 stretches for the title and details, and column 1 sizes to the total and
        // captions. Row 2 holds the document button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 12
        };
        card.Content = grid;

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var total = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(total, 1);
        total.Classes.Add("title");
        total.Classes.Add("figure");
        total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        grid.Children.Add(total);

        var details = new WrapPanel { ItemSpacing = 10 };
        Grid.SetRow(details, 1);
        grid.Children.Add(details);

        var count = new TextBlock();
        count.Classes.Add("muted");
        count.Classes.Add("small");
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        details.Children.Add(count);

        var updated = new TextBlock();
        updated.Classes.Add("muted");
        updated.Classes.Add("small");
        updated.Bind(TextBlock.TextProperty, new Binding("UpdatedText"));
        details.Children.Add(updated);

        var captions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(captions, 1);
        Grid.SetColumn(captions, 1);
        grid.Children.Add(captions);

        var fromFood = new TextBlock();
        fromFood.Classes.Add("caption");
        // If the resource is not found, the caption keeps its default foreground. A resource that
        // is not an IBrush makes the cast yield null.
        if (this.TryFindResource("FoodAccentBrush", out var accent))
            fromFood.Foreground = accent as IBrush;
        SetLocalized(fromFood, TextBlock.TextProperty, "money.fromEssen");
        // The three captions are laid out horizontally, and each of the first two is hidden when
        // its boolean property is false.
        fromFood.Bind(Visual.IsVisibleProperty, new Binding("IsFromFood"));
        captions.Children.Add(fromFood);

        var disagree = new TextBlock();
        disagree.Classes.Add("caption");
        disagree.Classes.Add("warn");
        SetLocalized(disagree, TextBlock.TextProperty, "money.totalsDisagree");
        disagree.Bind(Visual.IsVisibleProperty, new Binding("TotalsDisagree"));
        captions.Children.Add(disagree);

        var balance = new TextBlock();
        balance.Classes.Add("caption");
        balance.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        captions.Children.Add(balance);

        var openDocument = new Button
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // With no column set, the button sits in column 0 of the last row.
        Grid.SetRow(openDocument, 2);
        SetLocalized(openDocument, ContentControl.ContentProperty, "documents.open");
        openDocument.Bind(Visual.IsVisibleProperty, new Binding("HasDocument"));
        // The button shows only when HasDocument is true and is enabled only when Document.CanOpen
        // is true. The Document object itself goes to the command as its parameter.
        openDocument.Bind(InputElement.IsEnabledProperty, new Binding("Document.CanOpen"));
        openDocument.Bind(Button.CommandProperty, PageViewModelBinding("Money.Lists.OpenDocumentCommand"));
        openDocument.Bind(Button.CommandParameterProperty, new Binding("Document"));
        grid.Children.Add(openDocument);

        return card;
    }

    /// <summary>
    /// Prefixes the path with DataContext and resolves it against the nearest UserControl ancestor.
    /// This reaches the page view model rather than the entry, so "Money.Lists.OpenCommand" becomes
    /// DataContext.Money.Lists.OpenCommand on that ancestor.
    /// </summary>
    private static Binding PageViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    /// <summary>
    /// LocExtension is asked for its value without a service provider. A binding result is attached
    /// with Bind, and any other value is assigned directly with SetValue.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
