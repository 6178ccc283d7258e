/*
 * Builds, in code, the item templates used on the processes page. The link template creates a
 * fresh button for each LinkItem, binding its classes, icons and texts to the item's properties.
 * Clicking the button runs OpenFileCommand from the DataContext of the nearest UserControl
 * ancestor, with the item itself as the parameter. The tile template hands its work to
 * BuildProcessTileView. SetLocalizedText resolves a localization key through LocExtension, using
 * the small ValueTarget class as its service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages {
public partial class ProcessesPage : UserControl {

        private static IDataTemplate CreateLinkItemTemplate() {
            // Both factory arguments are ignored, so each realized item gets a new button whose
            // state comes only from bindings against its DataContext.
            return new FuncDataTemplate<LinkItem>((_, _) => CreateLinkItemButton());
        }

        private static Control CreateLinkItemButton() {
            var button = new Button();
            button.Classes.Add("link");
            button.BindClass("greyed", new Binding("IsMissing"), null);
            button.BindClass("hidden", new Binding("IdFormatted"), null);
            button.Padding = new Thickness(6, 4, 6, 4);
            // The button's own DataContext is the LinkItem, so the command is looked up on the
            // enclosing UserControl's DataContext instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenFileCommand") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty binding yields the DataContext itself, so the command receives the whole
            // LinkItem.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8.0
            };
            button.Content = grid;

            // Each of the six style classes below is switched on or off by one boolean property of
            // the item.
            var kindIcon = new PathIcon();
            grid.Children.Add(kindIcon);
            kindIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowKindIcon"));
            kindIcon.Classes.Add("kind");
            kindIcon.BindClass("pdf", new Binding("IsSupportedPdf"), null);
            kindIcon.BindClass("word", new Binding("IsSupportedWord"), null);
            kindIcon.BindClass("excel", new Binding("IsSupportedExcel"), null);
            kindIcon.BindClass("slides", new Binding("IsSupportedPowerPoint"), null);
            kindIcon.BindClass("folder", new Binding("IsUnsupported"), null);
            kindIcon.BindClass("web", new Binding("IsHyperlink"), null);

            // Shares grid cell 0 with the kind icon and is shown only when the kind icon is
            // hidden.
            var appIcon = new PathIcon();
            grid.Children.Add(appIcon);
            appIcon.Classes.Add("app");
            appIcon.Bind(PathIcon.DataProperty, new Binding("KindGeometry"));
            appIcon.Bind(PathIcon.ForegroundProperty, new Binding("Foreground"));
            appIcon.Bind(Visual.IsVisibleProperty, new Binding("!ShowKindIcon"));

            var textPanel = new StackPanel();
            grid.Children.Add(textPanel);
            // Column 1 is the star column, so the text gets the remaining width and long names are
            // cut with an ellipsis.
            Grid.SetColumn(textPanel, 1);
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            var nameText = new TextBlock();
            textPanel.Children.Add(nameText);
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.Bind(ToolTip.TipProperty, new Binding("DisplayName"));

            var hiddenText = new TextBlock();
            textPanel.Children.Add(hiddenText);
            hiddenText.Classes.Add("muted");
            hiddenText.Classes.Add("small");
            SetLocalizedText(hiddenText, "processes.hiddenMark");
            // Visibility follows IdFormatted, the same property that switches the button's
            // "hidden" class.
            hiddenText.Bind(Visual.IsVisibleProperty, new Binding("IdFormatted"));

            return button;
        }

        private static IDataTemplate CreateProcessTileTemplate() {
            return new FuncDataTemplate<ProcessTile>((_, _) => BuildProcessTileView());
        }

        private static void SetLocalizedText(TextBlock target, string key) {
            // ValueTarget tells the extension which object and property it is filling, here the
            // TextBlock and its TextProperty.
            object value = new LocExtension(key).ProvideValue(new ValueTarget(target, TextBlock.TextProperty));
            // A binding result is attached so the text can track changes; any other value is set
            // once, and null leaves the text null.
            if (value is BindingBase binding) {
                target.Bind(TextBlock.TextProperty, binding);
            } else {
                target.Text = value?.ToString();
            }
        }

        /// <summary>
        /// Only answers requests for IProvideValueTarget, returning itself; every other service
        /// type yields null.
        /// </summary>
        private sealed class ValueTarget : IServiceProvider, IProvideValueTarget {
            public ValueTarget(object targetObject, object targetProperty) {
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            public object GetService(Type serviceType) {
                return serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}
