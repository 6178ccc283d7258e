/*
 * Builds one row of the dose schedule in code and returns it as a grid whose text, visibility and
 * commands are all bound by property name. None of the bindings sets a source, so they resolve
 * against whatever DataContext the row inherits or is given. The row shows Take and Skip while the
 * item reports IsPending, and shows the status line and Undo while it reports IsResolved. Fixed
 * button captions come from the localization extension and pass through SetContent, which handles
 * both a binding and a plain value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TrailApp.ViewModels;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using Trail.Data;
using Trail.Data.Entities;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.State;
using HealthEnt = Trail.Data.Entities.Health;

namespace TrailApp.Views.Pages
{
    public partial class HealthPage : UserControl
    {
        public HealthPage() { InitializeComponent(); }

        // One row of the dose schedule: time, medicine details and the dose actions.
        private Grid BuildDoseRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
                Margin = new Thickness(0, 4, 0, 4)
            };
            // The minimum height is set only when a "RowHeight" resource is found and holds a
            // double; otherwise the grid keeps its default.
            if (this.TryFindResource("RowHeight", out var rowHeight) && rowHeight is double minHeight)
                row.MinHeight = minHeight;

            var time = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            time.Classes.Add("title");
            time.Classes.Add("figure");
            time.Bind(TextBlock.TextProperty, new Binding("Time"));
            row.Children.Add(time);

            var body = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            // The time takes the Auto column, and the rest of the row fills the star column to its
            // right.
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            var info = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            body.Children.Add(info);

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            info.Children.Add(name);

            var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
            detail.Classes.Add("muted");
            detail.Classes.Add("small");
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            // Hides the detail line when Detail is null or empty, so an empty line takes up no
            // space.
            detail.Bind(IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
            info.Children.Add(detail);

            var status = new TextBlock();
            status.Classes.Add("soft");
            status.Classes.Add("small");
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // The status text appears only once the dose is resolved, the same condition that
            // shows Undo.
            status.Bind(IsVisibleProperty, new Binding("IsResolved"));
            info.Children.Add(status);

            var actions = new WrapPanel
            {
                ItemSpacing = 6,
                LineSpacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The actions sit in the Auto column of the inner grid, so the info panel gets the
            // remaining width and its text wraps instead of pushing the buttons aside.
            Grid.SetColumn(actions, 1);
            body.Children.Add(actions);

            var take = new Button();
            take.Classes.Add("primary");
            // The value that ProvideValue returns goes through SetContent, because it may be
            // either a binding or a plain value.
            SetContent(take, new LocExtension("health.dose.take").ProvideValue(null!));
            take.Bind(Button.CommandProperty, new Binding("TakeCommand"));
            take.Bind(IsVisibleProperty, new Binding("IsPending"));
            actions.Children.Add(take);

            var snooze = new Button();
            // Unlike the other buttons, the snooze caption is bound to the item, so its text can
            // differ from row to row.
            snooze.Bind(ContentControl.ContentProperty, new Binding("SnoozeLabel"));
            snooze.Bind(Button.CommandProperty, new Binding("SnoozeCommand"));
            snooze.Bind(IsVisibleProperty, new Binding("CanSnooze"));
            actions.Children.Add(snooze);

            var skip = new Button();
            SetContent(skip, new LocExtension("health.dose.skip").ProvideValue(null!));
            skip.Bind(Button.CommandProperty, new Binding("SkipCommand"));
            skip.Bind(IsVisibleProperty, new Binding("IsPending"));
            actions.Children.Add(skip);

            var undo = new Button();
            SetContent(undo, new LocExtension("health.dose.undo").ProvideValue(null!));
            undo.Bind(Button.CommandProperty, new Binding("UndoCommand"));
            undo.Bind(IsVisibleProperty, new Binding("IsResolved"));
            actions.Children.Add(undo);

            return row;
        }

        /// <summary>
        /// Binds a BindingBase to Content so the caption follows later changes; any other value,
        /// including null, is assigned directly.
        /// </summary>
        private static void SetContent(Button button, object? value)
        {
            if (value is BindingBase binding)
                button.Bind(ContentControl.ContentProperty, binding);
            else
                button.Content = value;
        }
    }
}
