using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

/// <summary>
/// The ledger page, which shows the transaction list. The posting sheet is a
/// UserControl of its own, nested inside this page.
/// </summary>
public partial class LedgerPage : UserControl
{
  public LedgerPage()
  {
    InitializeComponent();
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);
    if (DataContext is MainViewModel vm)
    {
      vm.Ledger.Sheet.PropertyChanged += OnSheetChanged;
      vm.Ledger.PropertyChanged += OnLedgerChanged;
      // PropertyChanged fires only on later changes, so the current mode is applied here once.
      ShowAccent(vm.Ledger.IsShopping);
    }
  }

  private void OnLedgerChanged(object? sender, PropertyChangedEventArgs e)
  {
    // Other ledger properties are ignored; only the shopping flag decides the accent.
    if (e.PropertyName == nameof(LedgerViewModel.IsShopping) && sender is LedgerViewModel ledger)
      ShowAccent(ledger.IsShopping);
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    // The accent follows the workspace, just like the posting sheet beneath it.
    if (DataContext is MainViewModel vm)
      ShowAccent(vm.Ledger.IsShopping);
  }

  /// <summary>
  /// Redefines AccentBrush on the page root from the shopping or finance
  /// accent colour, looked up on the page first and then in the application.
  /// </summary>
  private void ShowAccent(bool shopping)
  {
    string key = shopping ? "ShoppingAccentColor" : "FinanceAccentColor";
    // The page and its ancestors are searched first, then the application; a missing key or a
    // value that is not a Color leaves the current brush untouched.
    if ((this.TryFindResource(key, out var value) || Application.Current?.TryFindResource(key, out value) == true)
      && value is Avalonia.Media.Color c)
    {
      // A new brush under the same key on the page root shadows any AccentBrush defined higher up,
      // for this page's subtree only.
      Resources["AccentBrush"] = new Avalonia.Media.SolidColorBrush(c);
    }
  }

  private void OnSheetChanged(object? sender, PropertyChangedEventArgs e)
  {
    // A fresh sheet opens scrolled to its origin: the previous sheet may have
    // been scrolled far, and the scroll position would otherwise be kept.
    if (e.PropertyName == nameof(PostingSheetViewModel.IsOpen) && sender is PostingSheetViewModel sheet && sheet.IsOpen)
      SheetScroll.Offset = default;
  }
}
