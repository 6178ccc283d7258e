/*
 * Builds a revision card as a control tree in code: a bordered stack panel holding two titles that
 * show the same Revision text, a list of ExtraBars rows and a wrapped note. Every binding resolves
 * against the data context the card inherits, so the card shows nothing until one is set.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    private sealed partial class XamlClosure_21
    {
        public static object Build_40(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("card");
            card.Margin = new Thickness(0, 0, 0, 12);

            var panel = new StackPanel();
            card.Child = panel;
            panel.Spacing = 4;

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Classes.Add("title");
            // The accent colour stays linked to the resource, so it updates if that resource
            // changes.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("AccentBrush"));
            title.Bind(TextBlock.TextProperty, new Binding("Revision"));
            // This binding and the one on the warning title are negations of each other, so one of
            // the two titles is visible at a time.
            title.Bind(Visual.IsVisibleProperty, new Binding("!IsWarning"));

            var warningTitle = new TextBlock();
            panel.Children.Add(warningTitle);
            warningTitle.Classes.Add("title");
            object? warmBrush = null;
            // WarmBrush is read once, at build time; if it is missing or not a brush, the default
            // foreground stays.
            Application.Current?.TryFindResource("WarmBrush", out warmBrush);
            if (warmBrush is IBrush brush)
            {
                warningTitle.Foreground = brush;
            }
            warningTitle.Bind(TextBlock.TextProperty, new Binding("Revision"));
            warningTitle.Bind(Visual.IsVisibleProperty, new Binding("IsWarning"));

            var items = new ItemsControl();
            panel.Children.Add(items);
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding("ExtraBars"));
            // Each item gets a fresh control from Build_41.
            items.ItemTemplate = new FuncDataTemplate<TaskItem>((_, _) => (Control)Build_41(serviceProvider));

            var note = new TextBlock();
            panel.Children.Add(note);
            note.Classes.Add("muted");
            note.Classes.Add("small");
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
            note.TextWrapping = TextWrapping.Wrap;

            return card;
        }
    }
}
