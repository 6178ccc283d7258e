/*
 * Builds in code the visual tree for a task row, plus a one-line text view of an item's Name.
 * Build_41 lays out a two-column grid: a checkbox on the left, and on the right a button whose
 * content stacks the title above a wrap panel of details. Every plain binding resolves against the
 * row's data context. The button's command is looked up on the nearest enclosing UserControl
 * instead, and context-menu requests go to the hosting page's TaskMenu handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TrailApp.Dialogs;
using TrailApp.ViewModels;
using Trail.Engine.Analysis;
using Trail.Engine.Model;
using Trail.Ui.Markdown;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
namespace TrailApp.Views.Pages{
    public partial class PlanPage : UserControl {
        private partial class XamlClosure_21 {
            public static object Build_41(IServiceProvider P_0) {
                // The cast assumes the root object is a PlanPage, and it throws otherwise. The
                // page instance is needed only to attach its TaskMenu handler.
                PlanPage page = (PlanPage)((IRootObjectProvider)P_0.GetService(typeof(IRootObjectProvider))).RootObject;

                Grid grid = new Grid();
                // The Auto column sizes itself to the checkbox, and the star column gives the
                // button all remaining width so long titles can wrap.
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                };
                // The height follows the RowHeight resource through a resource observable, so it
                // updates if that resource changes.
                grid.Bind(Layoutable.MinHeightProperty, grid.GetResourceObservable("RowHeight"));

                CheckBox doneBox = new CheckBox();
                grid.Children.Add(doneBox);
                doneBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDone"));
                // When CanComplete is false, the checkbox still shows IsDone but cannot be
                // toggled.
                doneBox.Bind(InputElement.IsEnabledProperty, new Binding("CanComplete"));
                doneBox.VerticalAlignment = VerticalAlignment.Center;
                doneBox.Bind(Layoutable.MinHeightProperty, doneBox.GetResourceObservable("TouchTarget"));

                Button taskButton = new Button();
                grid.Children.Add(taskButton);
                Grid.SetColumn(taskButton, 1);
                taskButton.Classes.Add("nav");
                taskButton.Padding = new Thickness(4, 6, 4, 6);
                // FindAncestor with AncestorType UserControl reads the command from the enclosing
                // control's data context under Plan, not from the row item.
                taskButton.Bind(Button.CommandProperty, new Binding("DataContext.Plan.OpenTaskCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                // A path-less Binding passes the row's whole data context, the task item itself,
                // as the command parameter.
                taskButton.Bind(Button.CommandParameterProperty, new Binding());
                // Direct plus Bubble routing runs TaskMenu for requests raised on the button or
                // bubbling up from its content. Passing false skips events already marked handled.
                taskButton.AddHandler(Control.ContextRequestedEvent, new EventHandler<ContextRequestedEventArgs>(page.TaskMenu), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                StackPanel content = new StackPanel();
                taskButton.Content = content;
                content.Spacing = 2;

                TextBlock title = new TextBlock();
                content.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                // The "done" class is present only while IsDone is true, so styles can mark
                // finished titles.
                title.BindClass("done", new Binding("IsDone"), null);
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextBrush"));
                title.TextWrapping = TextWrapping.Wrap;

                WrapPanel details = new WrapPanel();
                content.Children.Add(details);
                details.ItemSpacing = 10;

                TextBlock due = new TextBlock();
                details.Children.Add(due);
                due.Classes.Add("muted");
                due.Classes.Add("small");
                due.Bind(TextBlock.TextProperty, new Binding("DueText"));

                TextBlock estimate = new TextBlock();
                details.Children.Add(estimate);
                estimate.Classes.Add("muted");
                estimate.Classes.Add("small");
                estimate.Bind(TextBlock.TextProperty, new Binding("EstimateText"));
                // Only the estimate hides itself; the due date, project and warning stay visible
                // even when their text is empty.
                estimate.Bind(Visual.IsVisibleProperty, new Binding("HasEstimate"));

                TextBlock project = new TextBlock();
                details.Children.Add(project);
                project.Classes.Add("muted");
                project.Classes.Add("small");
                project.Bind(TextBlock.TextProperty, new Binding("ProjectName"));

                TextBlock warning = new TextBlock();
                details.Children.Add(warning);
                warning.Classes.Add("caption");
                warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("WarmBrush"));
                warning.Bind(TextBlock.TextProperty, new Binding("WarningText"));

                return grid;
            }
            /// <summary>
            /// Builds a text block bound to Name for whatever item it is given.
            /// </summary>
            public static object Build_42(IServiceProvider P_0) {
                TextBlock text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }
        }
    }
}
