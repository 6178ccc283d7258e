/*
 * Builds one row of a visit list in code: a wide left button showing a bound title and an optional
 * detail line, and a report button on the right. Every binding is relative, so the row takes
 * Title, Detail, OpenCommand and ReportCommand from the DataContext it inherits. The service
 * provider is used only to resolve the localized report label.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using TrailApp.Services;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;

public partial class HealthPage : UserControl
{
    private Control BuildVisitRow(IServiceProvider serviceProvider)
    {
        // The star column gives the open button all remaining width, and the auto column fits the
        // report button.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var openButton = new Button
        {
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        openButton.Classes.Add("nav");
        // The minimum height is applied only when the resource exists and holds a double;
        // otherwise the button sizes to its content.
        if (this.TryFindResource("RowHeight", out var rowHeight) && rowHeight is double minHeight)
            openButton.MinHeight = minHeight;
        openButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));

        var content = new StackPanel { Spacing = 1 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("muted");
        detail.Classes.Add("small");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // This hides the detail line when Detail is null or empty, so no blank gap shows under the
        // title.
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
        content.Children.Add(detail);

        openButton.Content = content;
        row.Children.Add(openButton);

        var reportButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(reportButton, 1);
        // The localization extension may return either a binding or a plain value, so a binding is
        // attached to Content and any other value is assigned directly.
        var report = new LocExtension("health.visit.report").ProvideValue(serviceProvider);
        if (report is BindingBase reportBinding)
            reportButton.Bind(ContentControl.ContentProperty, reportBinding);
        else
            reportButton.Content = report;
        reportButton.Bind(Button.CommandProperty, new Binding("ReportCommand"));
        row.Children.Add(reportButton);

        return row;
    }
}
