/*
 * Builds, in code rather than markup, the visual for one meal-plan entry: a bordered two-column
 * grid with a checkbox for marking it eaten and a button whose content stacks meal label,
 * leftovers tag, title, detail and notes. Item bindings resolve against the entry's own data
 * context, while command and edit-permission bindings climb to the nearest UserControl and read
 * through its DataContext.Food. Localized text goes through SetLocalized, which accepts either a
 * binding or a plain value from the localization extension.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    private static Control BuildPlanEntry()
    {
        var entry = new Border();
        entry.Classes.Add("planEntry");
        entry.BindClass("eaten", new Binding("IsEaten"), null);

        var grid = new Grid();
        entry.Child = grid;
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        grid.ColumnSpacing = 6;

        var eatenBox = new CheckBox();
        grid.Children.Add(eatenBox);
        eatenBox.VerticalAlignment = VerticalAlignment.Top;
        // OneWay so the box only mirrors IsEaten; changing the flag is left to ToggleEatenCommand.
        eatenBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEaten") { Mode = BindingMode.OneWay });
        SetLocalized(eatenBox, ToolTip.TipProperty, "food.eaten");
        eatenBox.Bind(Button.CommandProperty, AncestorBinding("DataContext.Food.Plan.ToggleEatenCommand"));
        // An empty binding path yields the entry's own data context, so the command receives the
        // entry item itself.
        eatenBox.Bind(Button.CommandParameterProperty, new Binding());
        // The box is disabled whenever Food.CanEdit on the ancestor's data context is false.
        eatenBox.Bind(InputElement.IsEnabledProperty, AncestorBinding("DataContext.Food.CanEdit"));

        var openButton = new Button();
        grid.Children.Add(openButton);
        Grid.SetColumn(openButton, 1);
        openButton.Classes.Add("entryOpen");
        openButton.Bind(Button.CommandProperty, AncestorBinding("DataContext.Food.Plan.OpenEntryCommand"));
        openButton.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel();
        openButton.Content = content;
        content.Spacing = 2;

        var header = new StackPanel();
        content.Children.Add(header);
        header.Orientation = Orientation.Horizontal;
        header.Spacing = 6;

        var mealLabel = new TextBlock();
        header.Children.Add(mealLabel);
        mealLabel.Classes.Add("caption");
        mealLabel.Bind(TextBlock.TextProperty, new Binding("MealLabel"));
        mealLabel.Bind(Visual.IsVisibleProperty, new Binding("HasMealLabel"));

        var leftoversLabel = new TextBlock();
        header.Children.Add(leftoversLabel);
        leftoversLabel.Classes.Add("caption");
        // A resource observable keeps the foreground tracking AccentBrush if the resource changes
        // later, rather than copying it once.
        leftoversLabel.Bind(TextBlock.ForegroundProperty, leftoversLabel.GetResourceObservable("AccentBrush"));
        SetLocalized(leftoversLabel, TextBlock.TextProperty, "food.leftovers");
        leftoversLabel.Bind(Visual.IsVisibleProperty, new Binding("IsLeftover"));

        var titleText = new TextBlock();
        content.Children.Add(titleText);
        titleText.TextWrapping = TextWrapping.Wrap;
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The "!" negates the bool, so the "free" class applies only when IsRecipe is false.
        titleText.BindClass("free", new Binding("!IsRecipe"), null);

        var detailText = new TextBlock();
        content.Children.Add(detailText);
        detailText.Classes.Add("small");
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("AccentBrush"));
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));

        var notesText = new TextBlock();
        content.Children.Add(notesText);
        notesText.Classes.Add("muted");
        notesText.Classes.Add("small");
        notesText.TextWrapping = TextWrapping.Wrap;
        notesText.Bind(TextBlock.TextProperty, new Binding("Notes"));
        notesText.Bind(Visual.IsVisibleProperty, new Binding("HasNotes"));

        return entry;
    }

    /// <summary>
    /// FindAncestor with AncestorType UserControl stops at the nearest UserControl above the entry,
    /// so each path starts at that control's DataContext.
    /// </summary>
    private static Binding AncestorBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
    };

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // No service provider is passed; the null-forgiving operator only silences the nullability
        // warning.
        var value = new LocExtension(key).ProvideValue(null!);
        // A binding result is attached so the text can follow later changes, otherwise the
        // returned value is set once.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
