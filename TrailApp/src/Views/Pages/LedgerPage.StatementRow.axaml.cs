/*
 * Builds in code the visual for one statement line of the ledger page: a full-width button styled
 * "nav" that holds a five-column grid of date, description with a receipt icon, other account,
 * debit and running balance. Each text and visibility binding resolves against the row's own data
 * context, the statement item being shown. Clicking the row runs a command found on the enclosing
 * page's data context, with that same item as the parameter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class LedgerPage : UserControl
{
    private partial class StatementRowTemplate
    {
        public static object Build([NotNull] IServiceProvider prov)
        {
            var navRow = new Button
            {
                Padding = new Thickness(10d, 0d, 10d, 0d),
                MinHeight = 48d,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            navRow.Classes.Add("nav");
            // The relative source climbs to the nearest ancestor UserControl, so the command comes
            // from that control's DataContext instead of the row item, which would not have a
            // Ledger property.
            navRow.Bind(Button.CommandProperty, new Binding("DataContext.Ledger.ShowLedgerCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // A path-less binding yields the row's DataContext itself, so the clicked statement
            // item is handed to the command.
            navRow.Bind(Button.CommandParameterProperty, new Binding());

            // Only column 1 is star-sized, so it takes whatever width remains. The date and both
            // figure columns have fixed widths, keeping the amounts aligned from row to row.
            var columns = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                ColumnSpacing = 10d
            };
            navRow.Content = columns;

            var statementDate = new TextBlock
            {
                Width = 88d,
                VerticalAlignment = VerticalAlignment.Center
            };
            statementDate.Classes.Add("soft");
            statementDate.Classes.Add("statementDate");
            statementDate.Bind(TextBlock.TextProperty, new Binding("StatementDate"));
            columns.Children.Add(statementDate);

            // The description gets the star column and the icon an Auto column, so long text trims
            // with an ellipsis before it can push the icon out of view.
            var descriptionPanel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 6d
            };
            Grid.SetColumn(descriptionPanel, 1);
            columns.Children.Add(descriptionPanel);

            var description = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            description.Bind(TextBlock.TextProperty, new Binding("EffectiveDescription"));
            descriptionPanel.Children.Add(description);

            var receiptIcon = new PathIcon
            {
                Width = 14d,
                Height = 14d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(receiptIcon, 1);
            receiptIcon.Classes.Add("receipt");
            // Resource observables update the icon geometry and brush whenever those resource
            // values change.
            receiptIcon.Bind(PathIcon.DataProperty, receiptIcon.GetResourceObservable("AttachIcon"));
            receiptIcon.Bind(PathIcon.ForegroundProperty, receiptIcon.GetResourceObservable("TextSoftBrush"));
            // When HasAttachment is false the icon is hidden and its Auto column gives up its
            // width.
            receiptIcon.Bind(Visual.IsVisibleProperty, new Binding("HasAttachment"));
            descriptionPanel.Children.Add(receiptIcon);

            var otherAccount = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(otherAccount, 2);
            otherAccount.Classes.Add("muted");
            otherAccount.Classes.Add("small");
            otherAccount.Classes.Add("otherAccount");
            otherAccount.Bind(TextBlock.TextProperty, new Binding("OtherAccountText"));
            columns.Children.Add(otherAccount);

            var debit = new TextBlock
            {
                Width = 100d,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(debit, 3);
            debit.Classes.Add("figure");
            // The "negative" class is present only while HasDebit is true, so styles can colour
            // debit amounts without converters.
            debit.BindClass("negative", new Binding("HasDebit"), null);
            debit.Bind(TextBlock.TextProperty, new Binding("DebitText"));
            columns.Children.Add(debit);

            var runningBalance = new TextBlock
            {
                Width = 100d,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(runningBalance, 4);
            runningBalance.Classes.Add("figure");
            runningBalance.Classes.Add("runningBalance");
            runningBalance.Bind(TextBlock.TextProperty, new Binding("RunningBalanceText"));
            columns.Children.Add(runningBalance);

            // The button is the root that the caller receives, and the grid and all cells hang
            // beneath it.
            return navRow;
        }
    }
}
