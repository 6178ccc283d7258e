/*
 * Builds in code the visual tree for one para entry: a row plus its nested status groups.
 * Item-level bindings resolve against the row's own data context, while commands and edit mode
 * come from the view model of an enclosing UserControl. A wide row button shows title, subtitle
 * and status text. Side columns hold an archived chip and two icon buttons that only show in edit
 * mode. Below the row, an indented ItemsControl renders StatusGroups, building one control per
 * StatusGroupNode through Build_11 with the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ParaPage : UserControl
{
    private partial class XamlClosure_17
    {
        public static object Build_10(IServiceProvider serviceProvider)
        {
            // ProvideValue may return a BindingBase, which is attached with Bind so the target
            // keeps following its source, or a plain value, which is stored once with SetValue.
            void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                var value = new LocExtension(key).ProvideValue(serviceProvider);
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }

            // FindAncestor takes the nearest UserControl above the row, so if the row sits inside
            // some other UserControl within the page, that control's DataContext is searched
            // instead.
            Binding FromPage(string path) => new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            };

            var root = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            var rowBorder = new Border();
            root.Children.Add(rowBorder);
            rowBorder.Classes.Add("row");
            rowBorder.BindClass("highlight", new Binding("IsHighlighted"), null);
            // GetResourceObservable pushes a new radius whenever the ControlRadius resource
            // resolves differently, for example after a theme or resource change, without
            // rebuilding the row.
            rowBorder.Bind(Border.CornerRadiusProperty, rowBorder.GetResourceObservable("ControlRadius"));

            // Column 0 (star) takes the row button, which gets no explicit column and so defaults
            // to 0; column 1 holds the archived chip, column 2 the edit slot and column 3 the
            // archive button.
            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 6
            };
            rowBorder.Child = rowGrid;

            var openButton = new Button();
            rowGrid.Children.Add(openButton);
            openButton.Classes.Add("rowButton");
            // The row button and the pencil button both run EditParaCommand; the empty Binding
            // passes the row item itself, meaning the current DataContext, as the parameter.
            openButton.Bind(Button.CommandProperty, FromPage("DataContext.Paras.EditParaCommand"));
            openButton.Bind(Button.CommandParameterProperty, new Binding());

            var contentGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10
            };
            openButton.Content = contentGrid;

            var textStack = new StackPanel();
            contentGrid.Children.Add(textStack);

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            textStack.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

            var subtitleText = new TextBlock();
            textStack.Children.Add(subtitleText);
            subtitleText.Classes.Add("muted");
            subtitleText.Classes.Add("small");
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

            var trailingBelow = new Panel();
            textStack.Children.Add(trailingBelow);
            trailingBelow.Classes.Add("trailingBelow");

            // Status text is rendered twice, here under the subtitle and again in contentGrid
            // column 1; only this copy hides itself when StatusText is null or empty.
            var statusBelow = new TextBlock();
            trailingBelow.Children.Add(statusBelow);
            statusBelow.Classes.Add("small");
            statusBelow.Classes.Add("soft");
            statusBelow.BindClass("good", new Binding("IsGood"), null);
            statusBelow.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusBelow.Bind(Visual.IsVisibleProperty, new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty });

            // This copy has no visibility binding, so it keeps its grid cell even when StatusText
            // is empty.
            var statusTrailing = new TextBlock();
            contentGrid.Children.Add(statusTrailing);
            Grid.SetColumn(statusTrailing, 1);
            statusTrailing.Classes.Add("caption");
            statusTrailing.Classes.Add("trailing");
            statusTrailing.BindClass("good", new Binding("IsGood"), null);
            statusTrailing.VerticalAlignment = VerticalAlignment.Center;
            statusTrailing.Bind(TextBlock.TextProperty, new Binding("StatusText"));

            // The chip is visible only while IsArchived is true; it is not a button and has no
            // command.
            var archivedChip = new Border();
            rowGrid.Children.Add(archivedChip);
            Grid.SetColumn(archivedChip, 1);
            archivedChip.Classes.Add("chip");
            archivedChip.Bind(Visual.IsVisibleProperty, new Binding("IsArchived"));

            var archivedText = new TextBlock();
            archivedChip.Child = archivedText;
            archivedText.Classes.Add("small");
            archivedText.Classes.Add("muted");
            SetLocalized(archivedText, TextBlock.TextProperty, "para.archived");

            var editSlot = new Panel();
            rowGrid.Children.Add(editSlot);
            Grid.SetColumn(editSlot, 2);
            editSlot.Classes.Add("editSlot");

            var editButton = new Button();
            editSlot.Children.Add(editButton);
            editButton.Classes.Add("icon");
            SetLocalized(editButton, ToolTip.TipProperty, "para.edit");
            // The edit and archive buttons share the page's IsEditMode flag, so both appear and
            // disappear together.
            editButton.Bind(Visual.IsVisibleProperty, FromPage("DataContext.Paras.IsEditMode"));
            editButton.Bind(Button.CommandProperty, FromPage("DataContext.Paras.EditParaCommand"));
            editButton.Bind(Button.CommandParameterProperty, new Binding());

            var pencilIcon = new PathIcon();
            editButton.Content = pencilIcon;
            pencilIcon.Bind(PathIcon.DataProperty, pencilIcon.GetResourceObservable("PencilIcon"));
            pencilIcon.Width = 14;
            pencilIcon.Height = 14;

            var archiveButton = new Button();
            rowGrid.Children.Add(archiveButton);
            Grid.SetColumn(archiveButton, 3);
            archiveButton.Classes.Add("icon");
            archiveButton.Bind(Visual.IsVisibleProperty, FromPage("DataContext.Paras.IsEditMode"));
            archiveButton.Bind(Button.CommandProperty, FromPage("DataContext.Paras.ToggleArchiveCommand"));
            archiveButton.Bind(Button.CommandParameterProperty, new Binding());

            // Both icons are stacked in one Panel, and the IsArchived binding and its negated copy
            // leave exactly one visible. Active paras therefore show the archive icon and archived
            // paras the unarchive icon, while the same ToggleArchiveCommand runs in either case.
            var archiveIcons = new Panel();
            archiveButton.Content = archiveIcons;

            var archiveIcon = new PathIcon();
            archiveIcons.Children.Add(archiveIcon);
            archiveIcon.Bind(PathIcon.DataProperty, archiveIcon.GetResourceObservable("ArchiveIcon"));
            archiveIcon.Width = 16;
            archiveIcon.Height = 16;
            archiveIcon.Bind(Visual.IsVisibleProperty, new Binding("IsArchived") { Converter = BoolConverters.Not });
            // Tooltips sit on the icons rather than on the button, so the tooltip that shows
            // matches whichever icon is visible.
            SetLocalized(archiveIcon, ToolTip.TipProperty, "para.archive");

            var unarchiveIcon = new PathIcon();
            archiveIcons.Children.Add(unarchiveIcon);
            unarchiveIcon.Bind(PathIcon.DataProperty, unarchiveIcon.GetResourceObservable("UnarchiveIcon"));
            unarchiveIcon.Width = 16;
            unarchiveIcon.Height = 16;
            unarchiveIcon.Bind(Visual.IsVisibleProperty, new Binding("IsArchived"));
            SetLocalized(unarchiveIcon, ToolTip.TipProperty, "para.unarchive");

            var groups = new ItemsControl();
            root.Children.Add(groups);
            groups.Classes.Add("nested");
            groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusGroups"));
            // The 18-pixel left margin indents the status groups under their row.
            groups.Margin = new Thickness(18, 0, 0, 0);
            // Both template arguments are ignored; each StatusGroupNode item gets a fresh control
            // from Build_11, built with the serviceProvider captured from this call.
            groups.ItemTemplate = new FuncDataTemplate<StatusGroupNode>((_, _) => (Control)Build_11(serviceProvider));

            return root;
        }
    }
}
