/*
 * Builds the devices page's folder-row controls, its item panels and a consent check box in code
 * rather than markup. Optional resources are looked up with FindResource and applied only when
 * found with the expected type; otherwise control defaults stay. Row content binds to the folder
 * item in its DataContext. The renew button reaches its command through the enclosing
 * ItemsControl's DataContext and passes the folder item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;
namespace TrailApp.Views.Pages
{
    public partial class DevicesPage : UserControl
    {
        private Control BuildFolderRow()
        {
            // The star column takes the remaining width for the text, and the auto column fits the
            // renew button at its natural size.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // If RowHeight is missing or not a double, the row simply sizes to its content.
            if (this.FindResource("RowHeight") is double rowHeight)
                row.MinHeight = rowHeight;

            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(details);

            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            details.Children.Add(name);

            var manufacturer = new TextBlock { TextWrapping = TextWrapping.Wrap };
            manufacturer.Classes.Add("muted");
            manufacturer.Classes.Add("small");
            manufacturer.Bind(TextBlock.TextProperty, new Binding("Manufacturer"));
            details.Children.Add(manufacturer);

            var daysRemaining = new TextBlock();
            daysRemaining.Classes.Add("muted");
            daysRemaining.Classes.Add("small");
            daysRemaining.Bind(TextBlock.TextProperty, new Binding("DaysRemainingText"));
            // Both days-remaining blocks show the same text but have opposite visibility bindings,
            // so IsExpiring decides whether the muted version or the warm-colored warning is
            // shown.
            daysRemaining.Bind(Visual.IsVisibleProperty, new Binding("!IsExpiring"));
            details.Children.Add(daysRemaining);

            var daysRemainingWarning = new TextBlock();
            daysRemainingWarning.Classes.Add("small");
            if (this.FindResource("WarmBrush") is IBrush warmBrush)
                daysRemainingWarning.Foreground = warmBrush;
            daysRemainingWarning.Bind(TextBlock.TextProperty, new Binding("DaysRemainingText"));
            daysRemainingWarning.Bind(Visual.IsVisibleProperty, new Binding("IsExpiring"));
            details.Children.Add(daysRemainingWarning);

            var renewButton = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(renewButton, 1);
            if (this.FindResource("TouchTarget") is double touchTarget)
                renewButton.MinHeight = touchTarget;
            // LocExtension may return a binding or a plain value. A binding is attached so the
            // label follows it; any other value is set directly as content.
            var renewLabel = new LocExtension("folders.renew").ProvideValue(null!);
            if (renewLabel is BindingBase renewLabelBinding)
                renewButton.Bind(ContentControl.ContentProperty, renewLabelBinding);
            else
                renewButton.Content = renewLabel;
            // The row's DataContext is the folder item, so the command is read from the nearest
            // ItemsControl ancestor's DataContext instead.
            renewButton.Bind(Button.CommandProperty, new Binding("DataContext.RenewCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less Binding passes the row's own DataContext, which is the folder item, as
            // the command parameter.
            renewButton.Bind(Button.CommandParameterProperty, new Binding());
            row.Children.Add(renewButton);

            return row;
        }

        private static Panel BuildFolderItemsPanel()
        {
            var panel = new WrapPanel();
            // Template priority lets a local value set on the panel later take precedence over
            // these spacings.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 16d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }

        private Control BuildConsentCheckBox()
        {
            var consent = new CheckBox();
            // IsChecked binds two-way by default, so toggling the box writes back to
            // HasDisclaimerConsent.
            consent.Bind(ToggleButton.IsCheckedProperty, new Binding("HasDisclaimerConsent"));
            consent.Bind(ContentControl.ContentProperty, new Binding("DisclaimerConsentLabel"));
            if (this.FindResource("TouchTarget") is double touchTarget)
                consent.MinHeight = touchTarget;
            return consent;
        }

        private static Panel BuildStackItemsPanel()
        {
            var panel = new StackPanel();
            // The 6-unit spacing uses the same Template priority as the wrap panel's spacings.
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }
    }
}
