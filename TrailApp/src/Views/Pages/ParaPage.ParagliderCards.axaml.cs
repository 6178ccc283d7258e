/*
 * Builds in code the visual tree for one paraglider card, as a button whose bindings resolve
 * against whatever item becomes its DataContext. Clicking it runs the Para.OpenCommand found on
 * the enclosing UserControl's DataContext and passes the item as the parameter. The card stacks an
 * optional picture over a text block holding the title, brand and model lines and a row of chips
 * for the summary and archived state, each shown or hidden by a binding on the item. The method is
 * static and keeps no state, so every call returns a separate new tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Data.Models;
using Trail.Data.Repositories;
using Trail.Ui.Controls;
using Trail.Ui.Dialogs;
using Trail.Ui.Theme;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.Views.Dialogs;

namespace TrailApp.Views.Pages;

public partial class ParaPage : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Returns a Button typed as Control, with nothing bound yet; the bindings take effect once the
    /// caller assigns an item as DataContext, directly or through an items control.
    /// </summary>
    private static Control BuildParaCard()
    {
        // The command binding climbs to the nearest ancestor UserControl, because the card's own
        // DataContext is the item, not the page view model. The empty Binding for CommandParameter
        // binds to that DataContext itself, so the command receives the clicked item.
        var card =
            new Button
                {
                    Classes = { "projectCard" },
                    [!Button.CommandProperty] = new Binding("$parent[UserControl].DataContext.Para.OpenCommand"),
                    [!Button.CommandParameterProperty] = new Binding(),
                    Content =
                        new StackPanel
                            {
                                Children =
                                {
                                    new Border
                                        {
                                            // The whole picture border is hidden when HasPicture
                                            // is false, so a card without a picture starts
                                            // directly with its text block. The Image's
                                            // Picture.FileProperty is bound to Picture.File, and
                                            // UniformToFill fills the border and may crop the
                                            // image.
                                            Classes = { "cardPicture" },
                                            [!Border.IsVisibleProperty] = new Binding("HasPicture"),
                                            Child = new Image
                                                {
                                                    [!Picture.FileProperty] = new Binding("Picture.File"),
                                                    Stretch = Avalonia.Media.Stretch.UniformToFill
                                                }
                                        },
                                    new StackPanel
                                        {
                                            Spacing = 6,
                                            Margin = new Avalonia.Thickness(14, 12, 14, 12),
                                            Children =
                                            {
                                                new TextBlock
                                                    {
                                                        // The title wraps but is capped at three lines, and
                                                        // text beyond that is cut with a trailing ellipsis.
                                                        // The brand and model lines below each bind
                                                        // IsVisible through IsNotNullOrEmpty, so a null or
                                                        // empty value removes the line instead of leaving a
                                                        // blank row. For example, a PgBrand of "" collapses
                                                        // that TextBlock, and the 6-unit spacing is not
                                                        // spent on it.
                                                        Classes = { "title" },
                                                        [!TextBlock.TextProperty] = new Binding("Title"),
                                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                                        MaxLines = 3,
                                                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                                                    },
                                                new TextBlock
                                                    {
                                                        Classes = { "muted", "small" },
                                                        [!TextBlock.TextProperty] = new Binding("PgBrand"),
                                                        [!TextBlock.IsVisibleProperty] = new Binding("PgBrand") { Converter = StringConverters.IsNotNullOrEmpty },
                                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                                                    },
                                                new TextBlock
                                                    {
                                                        Classes = { "soft", "small" },
                                                        [!TextBlock.TextProperty] = new Binding("PgModel"),
                                                        [!TextBlock.IsVisibleProperty] = new Binding("PgModel") { Converter = StringConverters.IsNotNullOrEmpty },
                                                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                                                    },
                                                new WrapPanel
                                                    {
                                                        ItemSpacing = 6,
                                                        LineSpacing = 4,
                                                        Children =
                                                        {
                                                            new Border
                                                                {
                                                                    // Both chips sit in a WrapPanel, so they move to a
                                                                    // new line when the card is narrow. The summary chip
                                                                    // appears only when HasSummary is true, and its
                                                                    // AccentBrush foreground is a dynamic resource that
                                                                    // follows theme changes. The archived chip's text
                                                                    // comes from Loc.Tr once, when the card is built,
                                                                    // and is not bound.
                                                                    Classes = { "chip" },
                                                                    [!Border.IsVisibleProperty] = new Binding("HasSummary"),
                                                                    Child = new TextBlock
                                                                    {
                                                                        Classes = { "small" },
                                                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBrush"),
                                                                        [!TextBlock.TextProperty] = new Binding("Summary")
                                                                    }
                                                                },
                                                            new Border
                                                                {
                                                                    Classes = { "chip" },
                                                                    [!Border.IsVisibleProperty] = new Binding("IsArchived"),
                                                                    Child = new TextBlock
                                                                    {
                                                                        Classes = { "small", "muted" },
                                                                        Text = Loc.Tr("para.archived")
                                                                    }
                                                                }
                                                        }
                                                    }
                                            }
                                        }
                                }
                            }
                };
        // Adds the "highlight" style class while IsHighlighted is true and removes it when the
        // value turns false, so styles can mark the card without replacing its "projectCard"
        // class.
        card.BindClass("highlight", new Binding("IsHighlighted"), null);
        // The caller owns the returned tree; nothing in this method keeps a reference to it.
        return card;
    }
}
