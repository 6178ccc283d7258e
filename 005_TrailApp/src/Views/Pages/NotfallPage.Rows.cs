using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

/// <summary>
/// The item rows NotfallPage's layout names: filter chips, sections with their entries, found
/// entries to take over, and the area and position choices.
/// </summary>
public partial class NotfallPage
{
    private static Control CreateFilterChipView()
    {
        var chip = new Button();
        BindTo(chip, ContentControl.ContentProperty, nameof(NotfallFilterChip.Label));
        BindTo(chip, Button.CommandProperty, nameof(NotfallFilterChip.SelectCommand));
        chip.BindClass("selected", new Binding(nameof(NotfallFilterChip.IsSelected)), null!);
        return chip;
    }

    private static Control CreateSectionView()
    {
        var entries = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NotfallEntryRow>((_, _) => CreateEntryView()),
        };
        BindTo(entries, ItemsControl.ItemsSourceProperty, nameof(NotfallSectionView.Entries));
        var none = LocalizedText("notfall.none", true, "muted", "small");
        BindTo(none, IsVisibleProperty, nameof(NotfallSectionView.IsEmpty));
        var add = PageButton("notfall.newEntry", nameof(NotfallViewModel.NewEntryCommand));
        add.Bind(IsVisibleProperty, PageBinding(nameof(NotfallViewModel.IsEditing)));
        var change = PageButton("notfall.changeArea", nameof(NotfallViewModel.ChangeAreaCommand));
        BindTo(change, IsVisibleProperty, nameof(NotfallSectionView.CanChange));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { add, change } };
        var section = new Border { Child = new StackPanel { Spacing = 6, Children = { BoundText(nameof(NotfallSectionView.Heading), "title"), none, entries, actions } } };
        section.Classes.Add("card");
        return section;
    }

    /// <summary>A button on the page's own command, handed the row it stands in.</summary>
    private static Button PageButton(string key, string command)
    {
        var button = new Button();
        SetLocalized(button, ContentControl.ContentProperty, key);
        button.Bind(Button.CommandProperty, PageBinding(command));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Binding PageBinding(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(NotfallPage) },
    };

    private static Control CreateEntryView()
    {
        var title = BoundText(nameof(NotfallEntryRow.Title));
        title.FontWeight = FontWeight.SemiBold;
        var edit = CommandButton("notfall.edit", nameof(NotfallEntryRow.EditCommand));
        BindTo(edit, IsVisibleProperty, nameof(NotfallEntryRow.CanEdit));
        edit.HorizontalAlignment = HorizontalAlignment.Left;
        return new StackPanel
        {
            Spacing = 2,
            Margin = new Avalonia.Thickness(0, 4),
            Children =
            {
                title,
                BoundText(nameof(NotfallEntryRow.Text), "soft"),
                BoundText(nameof(NotfallEntryRow.Phone)),
                BoundText(nameof(NotfallEntryRow.Email)),
                BoundText(nameof(NotfallEntryRow.Location), "muted", "small"),
                edit,
            },
        };
    }

    private static Control CreateFoundView()
    {
        var take = new CheckBox();
        BindTo(take, ToggleButton.IsCheckedProperty, nameof(NotfallFound.Take));
        var title = BoundTextBox(nameof(NotfallFound.Title));
        Grid.SetColumn(title, 1);
        var area = Choice(nameof(NotfallFound.Choices), nameof(NotfallFound.Area), CreateAreaChoiceView);
        Grid.SetColumn(area, 2);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,200"), ColumnSpacing = 8, Children = { take, title, area } };
    }

    private static Control CreatePositionChoiceView() => BoundText(nameof(NotfallAreaChoice.Label));

    private static Control CreateAreaChoiceView() => BoundText(nameof(NotfallAreaChoice.Label));
}
