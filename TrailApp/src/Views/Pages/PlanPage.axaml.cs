/*
 * Builds, in code, the controls behind the week view's templates: a grid of seven columns, a
 * one-row grid, an accent brush, span bars and day chips. Each builder takes the template's
 * IServiceProvider so it can look up theme resources, first on the owning PlanPage and then
 * application-wide. Span bars and day chips invoke the same selection command, found on the
 * enclosing UserControl's data context. A span bar passes its Session to that command, and a day
 * chip passes its Date.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    private partial class WeekTemplates
    {
        /// <summary>
        /// If no "PlanAccentColor" Color resource is found, the brush is still returned, with its
        /// default color.
        /// </summary>
        public static object BuildAccentBrush(IServiceProvider provider)
        {
            var brush = new SolidColorBrush();
            if (LookupResource(provider, "PlanAccentColor") is Color color)
            {
                brush.Color = color;
            }
            return brush;
        }

        public static object BuildWeekColumns(IServiceProvider provider)
        {
            // Seven equal star columns, one per weekday.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*")
            };
        }

        public static object BuildSpanBar(IServiceProvider provider)
        {
            var button = new Button();
            button.Classes.Add("spanBar");
            // The "declined" class follows IsDeclined, so styles can restyle declined spans
            // without rebuilding the template.
            button.BindClass("declined", new Binding("IsDeclined"), null);
            button.Bind(TemplatedControl.CornerRadiusProperty, new Binding("CornerRadius"));
            button.Bind(Layoutable.MarginProperty, new Binding("Margin"));
            // Color is turned into a brush through CalendarBrush.Instance, because Background
            // needs a brush and not the bound value itself.
            button.Bind(TemplatedControl.BackgroundProperty, new Binding("Color") { Converter = CalendarBrush.Instance });
            button.Bind(Button.CommandProperty, SelectCommandBinding());
            button.Bind(Button.CommandParameterProperty, new Binding("Session"));

            var caption = new TextBlock();
            button.Content = caption;
            caption.Classes.Add("caption");
            caption.BindClass("declined", new Binding("IsDeclined"), null);
            caption.LetterSpacing = 0d;
            caption.FontWeight = FontWeight.SemiBold;
            // Foreground is set only when the resource resolves to an IBrush; otherwise the
            // caption keeps its styled or inherited color.
            if (LookupResource(provider, "OnAccentBrush") is IBrush foreground)
            {
                caption.Foreground = foreground;
            }
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            caption.Bind(TextBlock.TextProperty, new Binding("Title"));
            return button;
        }

        public static object BuildSingleRowGrid(IServiceProvider provider)
        {
            var grid = new UniformGrid();
            // Set at Template priority rather than as a local value, so a local value set later
            // still wins.
            grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return grid;
        }

        public static object BuildDayChip(IServiceProvider provider)
        {
            var button = new Button();
            button.Classes.Add("chip");
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.BindClass("today", new Binding("IsToday"), null);
            button.Bind(Button.CommandProperty, SelectCommandBinding());
            button.Bind(Button.CommandParameterProperty, new Binding("Date"));

            var panel = new StackPanel();
            button.Content = panel;
            panel.HorizontalAlignment = HorizontalAlignment.Center;

            var dayName = new TextBlock();
            panel.Children.Add(dayName);
            dayName.Classes.Add("small");
            dayName.HorizontalAlignment = HorizontalAlignment.Center;
            dayName.Bind(TextBlock.TextProperty, new Binding("DayName"));

            var dayNumber = new TextBlock();
            panel.Children.Add(dayNumber);
            dayNumber.Classes.Add("title");
            dayNumber.HorizontalAlignment = HorizontalAlignment.Center;
            dayNumber.Bind(TextBlock.TextProperty, new Binding("DayNumber"));
            return button;
        }

        /// <summary>
        /// Built anew for each call, so every button gets its own Binding instance. The path
        /// expects the nearest UserControl ancestor's DataContext to expose Plan.SelectCommand.
        /// </summary>
        private static Binding SelectCommandBinding()
        {
            return new Binding("DataContext.Plan.SelectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        /// <summary>
        /// Returns null when neither the page nor the application holds the key, including when
        /// there is no provider or the root object is not a PlanPage.
        /// </summary>
        private static object? LookupResource(IServiceProvider provider, string key)
        {
            var root = (provider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as PlanPage;
            if (root != null && root.TryFindResource(key, out var value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.TryFindResource(key, out value))
            {
                return value;
            }
            return null;
        }
    }
}
