/*
 * Builds in code the templates the page's item lists use, each bound to its item's view model.
 * Filter chips toggle a "selected" class. A section card lists its entries and carries page-level
 * add and change-area buttons. Each entry row shows its fields, its documents, and edit and move
 * buttons that appear only while it can be edited. Bindings reach three levels: the item itself
 * through BindTo, the page's view model through PageBinding, and, from inside a document, the
 * entry that owns the list through RowBinding. Commands that act on an item get that item as their
 * parameter through an empty Binding.
 */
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
        // The class is present while IsSelected is true and removed when it turns false, so styles
        // can mark the active chip.
        chip.BindClass("selected", new Binding(nameof(NotfallFilterChip.IsSelected)), null!);
        return chip;
    }

    private static Control CreateSectionView()
    {
        // CreateEntryView builds each entry fresh; the factory ignores both its arguments because
        // every field binds to the DataContext the ItemsControl assigns.
        var entries = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NotfallEntryRow>((_, _) => CreateEntryView()),
        };
        BindTo(entries, ItemsControl.ItemsSourceProperty, nameof(NotfallSectionView.Entries));
        var none = LocalizedText("notfall.none", true, "muted", "small");
        BindTo(none, IsVisibleProperty, nameof(NotfallSectionView.IsEmpty));
        var add = PageButton("notfall.newEntry", nameof(NotfallViewModel.NewEntryCommand));
        // The new-entry button depends on the page being in editing mode, not on the section, so
        // every section shows it or none does.
        add.Bind(IsVisibleProperty, PageBinding(nameof(NotfallViewModel.IsEditing)));
        var change = PageButton("notfall.changeArea", nameof(NotfallViewModel.ChangeAreaCommand));
        BindTo(change, IsVisibleProperty, nameof(NotfallSectionView.CanChange));
        // Both buttons come from PageButton, so they run the page's commands with this section as
        // the parameter.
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

    /// <summary>
    /// The ancestor type is NotfallPage itself, not any UserControl, so the path resolves against
    /// the page's view model even from templates nested several lists deep.
    /// </summary>
    private static Binding PageBinding(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(NotfallPage) },
    };

    private static Control CreateEntryView()
    {
        var title = BoundText(nameof(NotfallEntryRow.Title));
        title.FontWeight = FontWeight.SemiBold;
        // Move up and move down run the row's own commands with no parameter, unlike the
        // page-level buttons.
        var up = new Button { Content = "↑" };
        BindTo(up, Button.CommandProperty, nameof(NotfallEntryRow.MoveUpCommand));
        var down = new Button { Content = "↓" };
        BindTo(down, Button.CommandProperty, nameof(NotfallEntryRow.MoveDownCommand));
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { CommandButton("notfall.edit", nameof(NotfallEntryRow.EditCommand)), up, down },
        };
        // The edit and move buttons share this panel, so they hide together whenever CanEdit is
        // false.
        BindTo(actions, IsVisibleProperty, nameof(NotfallEntryRow.CanEdit));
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
                CreateDocumentsView(),
                actions,
            },
        };
    }

    /// <summary>The entry's documents, as the document list shows them: each opens, and while the
    /// entry is edited each can be removed and more added.</summary>
    private static Control CreateDocumentsView()
    {
        var documents = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DocumentItem>((_, _) => CreateDocumentView()),
        };
        BindTo(documents, ItemsControl.ItemsSourceProperty, nameof(NotfallEntryRow.Documents));
        var heading = LocalizedText("documents.heading", false, "muted", "small");
        // The heading and the add button show only while CanEdit is true; the documents list
        // itself shows in both states.
        BindTo(heading, IsVisibleProperty, nameof(NotfallEntryRow.CanEdit));
        var add = CommandButton("documents.add", nameof(NotfallEntryRow.AddDocumentsCommand));
        BindTo(add, IsVisibleProperty, nameof(NotfallEntryRow.CanEdit));
        add.HorizontalAlignment = HorizontalAlignment.Left;
        return new StackPanel { Spacing = 4, Children = { heading, documents, add } };
    }

    private static Control CreateDocumentView()
    {
        // The missing-file notice sits inside the open button, under the name, and shows only
        // while IsMissing is true.
        var missing = LocalizedText("documents.missing", false, "caption");
        BindTo(missing, IsVisibleProperty, nameof(DocumentItem.IsMissing));
        var open = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel { Spacing = 2, Children = { BoundText(nameof(DocumentItem.Name)), Warm(missing) } },
        };
        open.Classes.Add("nav");
        // A document whose file is not here leaves its button disabled, so this view never runs
        // OpenDocumentCommand for it.
        BindTo(open, IsEnabledProperty, nameof(DocumentItem.IsHere));
        // Open and remove belong to the entry row, reached through RowBinding, and each is handed
        // this document through the empty Binding. The nearest ItemsControl above a document is
        // the documents list, whose DataContext is the entry; placing the document view inside
        // another ItemsControl would change what these paths resolve to.
        open.Bind(Button.CommandProperty, RowBinding(nameof(NotfallEntryRow.OpenDocumentCommand)));
        open.Bind(Button.CommandParameterProperty, new Binding());
        var remove = new Button();
        Grid.SetColumn(remove, 1);
        SetLocalized(remove, ContentControl.ContentProperty, "documents.remove");
        remove.Bind(IsVisibleProperty, RowBinding(nameof(NotfallEntryRow.CanEdit)));
        remove.Bind(Button.CommandProperty, RowBinding(nameof(NotfallEntryRow.RemoveDocumentCommand)));
        remove.Bind(Button.CommandParameterProperty, new Binding());
        // Column 0 stretches the open button over the free width, while the remove button keeps
        // its own width in the Auto column.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Children = { open, remove } };
    }

    /// <summary>A path on the entry whose documents the list shows, from inside one document.</summary>
    private static Binding RowBinding(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };

    private static Control CreateFoundView()
    {
        var take = new CheckBox();
        BindTo(take, ToggleButton.IsCheckedProperty, nameof(NotfallFound.Take));
        var title = BoundTextBox(nameof(NotfallFound.Title));
        Grid.SetColumn(title, 1);
        var area = Choice(nameof(NotfallFound.Choices), nameof(NotfallFound.Area), CreateAreaChoiceView);
        Grid.SetColumn(area, 2);
        // The area choice gets a fixed column 200 wide, the check box takes its own width, and the
        // title box fills whatever remains.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,200"), ColumnSpacing = 8, Children = { take, title, area } };
    }

    /// <summary>
    /// Position choices and area choices are drawn alike, each as its Label.
    /// </summary>
    private static Control CreatePositionChoiceView() => BoundText(nameof(NotfallAreaChoice.Label));

    private static Control CreateAreaChoiceView() => BoundText(nameof(NotfallAreaChoice.Label));
}
