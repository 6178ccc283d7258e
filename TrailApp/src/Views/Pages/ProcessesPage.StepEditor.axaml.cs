/*
 * Builds, in code, the item and panel templates for an editable list of process steps. Each row is
 * a five-column grid with a step number, a text box for the step text, and three icon buttons
 * (move up, move down, remove). Each button passes its own row item as the command parameter and
 * takes its command from the nearest enclosing UserControl's view model. Brushes and icons come
 * from this page's resources, and tooltips are localized by key.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Path = System.IO.Path;
using TrailApp.Localization;
using TrailApp.Models;
using TrailApp.ViewModels;
using TrailEngine;
using Trail.Ui;

namespace TrailApp.Views.Pages
{
    public partial class ProcessesPage : UserControl
    {
        private IDataTemplate CreateStepRowTemplate()
        {
            // The item and scope arguments go unused; the row's bindings resolve against the data
            // context Avalonia assigns to the grid, which is the step item.
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                    ColumnSpacing = 4
                };

                var numberText = new TextBlock
                {
                    Width = 20,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = this.FindResource("ProcessesAccentBrush") as IBrush
                };
                numberText.Classes.Add("small");
                numberText.Bind(TextBlock.TextProperty, new Binding("Number"));
                grid.Children.Add(numberText);

                var stepTextBox = new TextBox();
                Grid.SetColumn(stepTextBox, 1);
                stepTextBox.Bind(TextBox.TextProperty, new Binding("Text"));
                grid.Children.Add(stepTextBox);

                grid.Children.Add(CreateStepActionButton(2, "processes.edit.moveUp", "MoveStepUpCommand", "ChevronUpIcon"));
                grid.Children.Add(CreateStepActionButton(3, "processes.edit.moveDown", "MoveStepDownCommand", "ChevronDownIcon"));
                grid.Children.Add(CreateStepActionButton(4, "processes.steps.remove", "RemoveStepCommand", "CloseIcon"));

                return grid;
            });
        }

        private static ITemplate<Panel?> CreateStepRowsPanelTemplate()
        {
            // Each call yields a fresh vertical StackPanel, putting 6 units between step rows.
            return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });
        }

        private Button CreateStepActionButton(int column, string tipKey, string commandName, string iconKey)
        {
            var button = new Button();
            Grid.SetColumn(button, column);
            button.Classes.Add("icon");
            SetLocalizedTip(button, tipKey);
            // A path-less Binding passes the row's own data context, so the command knows which
            // step to act on.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // The row's DataContext is the step, not the page, so the path climbs to the nearest
            // UserControl. For example, "RemoveStepCommand" resolves to
            // DataContext.ProcessEditorVm.StepList.RemoveStepCommand there.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ProcessEditorVm.StepList." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            button.Content = new PathIcon
            {
                Data = this.FindResource(iconKey) as Geometry
            };
            return button;
        }

        private static void SetLocalizedTip(Control control, string key)
        {
            // The extension is evaluated without a service provider, outside XAML.
            var tip = new LocExtension(key).ProvideValue(null!);
            // A binding result is attached with Bind so the tip tracks its source; any other value
            // is set once as a fixed tip.
            if (tip is BindingBase binding)
            {
                control.Bind(ToolTip.TipProperty, binding);
            }
            else
            {
                ToolTip.SetTip(control, tip);
            }
        }
    }
}
