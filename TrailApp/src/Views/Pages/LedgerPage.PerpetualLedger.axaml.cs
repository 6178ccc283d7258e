/*
 * Code-behind for the ledger page. It binds the perpetual list to a local collection and reads its
 * LedgerPageVm from DataContext. Each button and checkbox handler forwards to that view model and
 * reports exceptions to WorkSurfaceDiagnostics under its own tag. Grid sorting is taken over and
 * sent to the view model, while ResetColumnWidths clears the width-restore flags and the stored
 * width state. Summary rows for the reports are built in code and bound by property name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Trail.Data.Models;
using Trail.Ui;
using Trail.Ui.Features.Ledger;
using Trail.Ui.Vault;
using TrailApp.UIState;
using TrailApp.WorkSurface;

namespace TrailApp.Views.Pages;

public partial class LedgerPage : UserControl
{
    // The perpetual list is virtualized (the VirtualizingStackPanel in
    // LedgerPage.axaml), so it must be bound to a concrete collection — its
    // panel reads `Items.Count` and indexes into it, which a LINQ projection
    // can't support. `PerpetualEntryVm` is just a row view model; the loaded
    // set is capped at a reporting window in LoadAsync, so materializing it is
    // bounded and cheap.
    private ObservableCollection<Trail.Ui.Features.Ledger.PerpetualEntryVm> _perpetualEntries = new();
    private ItemsStackInteraction? _mouseArrows;

    public LedgerPage()
    {
        InitializeComponent();
        // PerpetualListBox only exists after InitializeComponent, so this assignment must follow
        // it; the list box keeps this collection instance, so assigning a new collection to the
        // field would not reach the list.
        PerpetualListBox.ItemsSource = _perpetualEntries;
        System.Diagnostics.Debug.WriteLine("[ready] ledger page initialized");
        Trail.App.Ui.WorkSurface.TabInteractions.AttachToTabItemOwner(this);
        _mouseArrows = new ItemsStackInteraction(PerpetualListBox);
    }

    /// <summary>
    /// Being async void, any exception escaping here would reach the dispatcher, so the load is
    /// wrapped and logged. It runs on every attach, so a page that is detached and reattached loads
    /// again, and it does nothing if DataContext is not yet a LedgerPageVm.
    /// </summary>
    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        var vm = ViewModel;
        if (vm is null) return;
        try
        {
            await vm.LoadCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            WorkSurfaceDiagnostics.Exception(ex, "ledger.load");
        }
    }

    /// <summary>
    /// The reload follows creation so the grid shows the new transaction; if creation throws, the
    /// catch also skips the reload.
    /// </summary>
    private async void NewTransaction_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        try
        {
            await vm.NewTransactionAsync();
            await vm.LoadCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            WorkSurfaceDiagnostics.Exception(ex, "ledger.new_transaction");
        }
    }

    private async void NewMultiLine_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        try
        {
            await vm.NewMultiLineTransactionAsync();
            await vm.LoadCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            WorkSurfaceDiagnostics.Exception(ex, "ledger.new_multi_line");
        }
    }

    /// <summary>
    /// Unlike the two transaction handlers, no LoadCommand runs after adding.
    /// </summary>
    private async void AddPerpetual_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        try
        {
            await vm.AddPerpetualAsync();
        }
        catch (Exception ex)
        {
            WorkSurfaceDiagnostics.Exception(ex, "ledger.add_perpetual");
        }
    }

    /// <summary>
    /// Only a TextBlock whose DataContext is a transaction row counts; a click from anything else
    /// returns quietly without logging.
    /// </summary>
    private async void ChkArs_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        if (sender is not TextBlock tb || tb.DataContext is not LedgerTransactionRowVm row) return;
        try
        {
            await vm.ToggleArsClearedAsync(row);
        }
        catch (Exception ex)
        {
            WorkSurfaceDiagnostics.Exception(ex, "ledger.chk_ars");
        }
    }

    private async void ChkPerp_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        // Same guard as ChkArs_Click, but the row must be a PerpetualEntryVm.
        if (sender is not TextBlock tb || tb.DataContext is not PerpetualEntryVm row) return;
        try
        {
            await vm.ToggleEntryClearedAsync(row);
        }
        catch (Exception ex)
        {
            WorkSurfaceDiagnostics.Exception(ex, "ledger.chk_perpetual");
        }
    }

    private async void ResetRunningTotals_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        try
        {
            await vm.TryResetRunningTotalsAsync();
        }
        catch (Exception ex)
        {
            WorkSurfaceDiagnostics.Exception(ex, "ledger.reset_totals");
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The shortcut service sees the key first; base.OnKeyDown is still called whether or not a
        // shortcut handled it.
        ViewModel?.ShortcutService.HandleKeyDown(e);
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Null when DataContext is unset or of another type, which is why every handler checks it
    /// before acting.
    /// </summary>
    private LedgerPageVm? ViewModel => DataContext as LedgerPageVm;

    /// <summary>
    /// Clears the cached column grid lengths. Column sizes are restored once per
    /// page visit from <see cref="LedgerUiState.ColumnGridLengths"/>; without this
    /// hook the cache survives workspace page swaps and a specialised page
    /// (e.g. the Investment Ledger) inherits a previously-adjusted width for any
    /// column name they share.
    /// </summary>
    public void ResetColumnWidths()
    {
        _restoredFromState = false;
        _widthRestoreToken = 0;
        _pendingSaveReady = false;
        _restoredClearStateVersion = null;
        // Setting the key to null clears the saved width string, so the next restore finds no
        // stored widths.
        UfState.Set(UserStateKeys.ClearStateGridColumnWidths, (string?)null);
    }

    // ── Column-width state ─────────────────────────────────────────────

    private void AttachSaveMarker(DataGridColumn column, string name)
    {
        // Width follows the column's own ActualWidth through a binding whose source is the column
        // itself.
        column.Bind(
            DataGridColumn.WidthProperty,
            new Avalonia.Data.Binding(nameof(DataGridColumn.ActualWidth))
                { Source = column });
    }

    private void TransactionsGrid_Sorting(object? sender, DataGridColumnEventArgs e)
    {
        // Sort in the view model instead of using the grid's built-in sort
        e.Handled = true;

        var vm = ViewModel;
        // e.Handled is already set, so a non-text column or a missing view model leaves the click
        // unsorted.
        if (vm is null || e.Column is not DataGridTextColumn textCol) return;

        // The sort key is the binding's Path when the column uses a Binding with a string path,
        // otherwise the header text, and otherwise an empty string; a column bound to Path
        // "Amount" sorts by "Amount".
        string path = textCol.Binding is Avalonia.Data.Binding b && b.Path is string s ? s : (textCol.Header?.ToString() ?? "");
        
        var oldDir = e.Column.SortDirection;
        // Only Ascending flips to Descending; Descending or an unsorted (null) column becomes
        // Ascending, so the first click always sorts ascending.
        ListSortDirection newDir = oldDir == ListSortDirection.Ascending 
            ? ListSortDirection.Descending 
            : ListSortDirection.Ascending;

        vm.SortTransactions(path, newDir);
        
        // Update visual icons
        foreach (var col in TransactionsGrid.Columns)
        {
            // Other columns lose their indicator by header-text comparison, so a column sharing
            // the clicked column's header text keeps its arrow.
            if (col.Header?.ToString() != e.Column.Header?.ToString()) col.SortDirection = null;
        }
        e.Column.SortDirection = newDir;
    }

    // ── Summary row templates ──────────────────────────────────────────

    internal static readonly FuncDataTemplate<object> SummaryRowTemplate =
        new((_, _) => CreateSummaryRow());

    /// <summary>
    /// Both templates call the same factory, so total rows and ordinary summary rows look identical
    /// unless styles tell them apart through the bound classes.
    /// </summary>
    internal static readonly FuncDataTemplate<object> SummaryTotalRowTemplate =
        new((_, _) => CreateSummaryRow());

    /// <summary>
    /// Each row is a three-column grid: the label takes the remaining width, and the detail and
    /// amount size to their content. All values come from bindings by name against the item, so an
    /// item lacking a property simply leaves that part empty.
    /// </summary>
    private static Control CreateSummaryRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
            MinHeight = 36,
        };

        var label = new TextBlock();
        grid.Children.Add(label);
        label.Bind(Layoutable.MarginProperty, new Avalonia.Data.Binding("IndentMargin"));
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        // BindClass adds the "group" class while IsGroup is true and removes it when false; "soft"
        // follows IsSoft the same way.
        label.BindClass("group", new Avalonia.Data.Binding("IsGroup"), null);
        label.BindClass("soft", new Avalonia.Data.Binding("IsSoft"), null);
        label.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Label"));

        var detail = new TextBlock();
        grid.Children.Add(detail);
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("muted");
        detail.Classes.Add("small");
        detail.VerticalAlignment = VerticalAlignment.Center;
        detail.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Detail"));

        var amount = new TextBlock();
        grid.Children.Add(amount);
        Grid.SetColumn(amount, 2);
        amount.Classes.Add("figure");
        amount.BindClass("group", new Avalonia.Data.Binding("IsGroup"), null);
        amount.BindClass("negative", new Avalonia.Data.Binding("IsNegative"), null);
        // The fixed minimum width and right alignment keep figures lined up in one column from row
        // to row.
        amount.MinWidth = 120;
        amount.TextAlignment = TextAlignment.Right;
        amount.VerticalAlignment = VerticalAlignment.Center;
        amount.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("AmountText"));

        return grid;
    }

}
