using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// One month: its certificate(s). The folder is derived
/// (<see cref="AccountStatements.Folder"/>), so the paths recorded are
/// relative. The month row is saved under its deterministic uid, like every
/// other recordset — an empty list is a month noted with nothing yet.
/// </summary>
public partial class StatementMonth: ObservableObject, IDocumentHolder
{
  /// <param name="account">The account both statement tables key.</param>
  /// <param name="title">The account's name, where not obvious from the UI.</param>
  /// <param name="month">The calendar month.</param>
  /// <param name="paths">The stored attachments, relative to the data root.</param>
  public StatementMonth(
    int account, string title, DateOnly month, IReadOnlyList<string> paths,
    bool canEdit, Action<string, IReadOnlyList<string>> saved, Action<string> failed,
    bool income = false, bool asks = true, bool offers = true)
  {
    _account = account;
    _title = title;
    _saved = saved;
    _failed = failed;
    _income = income;
    _asks = asks;

    // The invariant culture keeps the key as four-digit year and two-digit month, so March 2024 is
    // always "2024-03" whatever the user's locale; About and the folder name are built from this
    // string.
    Month = month.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
    Label = Formats.MonthYear(month);
    CanEdit = canEdit;
    // Adding needs both edit rights and the offer, while removing needs only edit rights, so a
    // month that is not offered can still have its existing documents removed.
    CanAdd = canEdit && offers;
    Documents = new(paths.Select(DocumentItem.Of));
    // Starts from the stored paths; SaveAsync recomputes it from the documents after each write.
    HasStatement = paths.Count > 0;
    AddLabel = income ? Loc.T("statements.addPayslip") : Loc.T("statements.add");
  }

  public string Month { get; }
  public string Label { get; }

  public bool CanEdit { get; }
  public bool CanAdd { get; }
  public ObservableCollection<DocumentItem> Documents { get; }

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsMissing))]
  public partial bool HasStatement { get; set; }

  /// <summary>
  /// The unfilled hint is only asked where the month can actually be
  /// answered — a locked account the user holds no rights over is not
  /// "missing" for them.
  /// </summary>
  public bool IsMissing => !HasStatement && _asks;

  public string AddLabel { get; }

  private string About => AccountStatements.About(_account, Month);

  [RelayCommand]
  private async Task AddDocumentAsync()
  {
    // The picker is optional; with none registered, adding does nothing rather than failing.
    if (!CanAdd || AppServices.Picker is not { } picker)
      return;

    var chosen = await picker.PickFilesAsync(
      _income ? Loc.T("statements.pickPayslip") : Loc.T("statements.pick"), "*");
    if (chosen.Count == 0)
      return;

    try
    {
      var folder = AccountStatements.Folder(_account, _title, Month, _income);
      foreach (var source in chosen)
        Documents.Add(DocumentItem.Of(AppServices.AddAttachment(source, folder)));
      // A copy failure part way through skips the save, so files already added to Documents stay
      // shown but are not written until the next successful save.
      await SaveAsync();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _failed(Loc.T("documents.addFailed", ex.Message));
    }
  }

  [RelayCommand]
  private async Task RemoveDocumentAsync(DocumentItem? item)
  {
    // Remove returns false for an item not in this month, which skips a needless write.
    if (!CanEdit || item is null || !Documents.Remove(item))
      return;
    await SaveAsync();
  }

  IRelayCommand<DocumentItem> IDocumentHolder.RemoveDocumentCommand => RemoveDocumentCommand;

  [RelayCommand]
  private Task OpenDocumentAsync(DocumentItem? item) => DocumentItem.OpenAsync(item);

  /// <summary>
  /// Saves the month's row (creating it), then tells the owner — which marks
  /// the month filled and starts the group upload. The paths carry what the
  /// owner needs to do either, so the editor does not open a second database
  /// to read them back.
  /// </summary>
  private async Task SaveAsync()
  {
    await using var db = AppServices.OpenDb();
    // With no writer the row is not saved, and neither HasStatement nor the owner is updated.
    if (AppServices.WriterFor(db) is not { } writer)
      return;
    await writer.EditAsync(
      "accountStatements", Mapping.AccountStatementsUid(About),
      new Dictionary<string, JsonElement>
      {
        ["about"] = JsonSerializer.SerializeToElement(About),
        ["documentPaths"] = JsonSerializer.SerializeToElement(
          Documents.Select(d => d.Path)),
      });

    // Set only after the write succeeds, so the missing hint never clears for an unsaved change.
    HasStatement = Documents.Count > 0;
    // A fresh list is handed over so the owner's copy does not change with later edits here.
    _saved(About, Documents.Select(d => d.Path).ToList());
  }

  private readonly int _account;
  private readonly string _title;
  private readonly bool _income;
  private readonly bool _asks;
  private readonly Action<string, IReadOnlyList<string>> _saved;
  private readonly Action<string> _failed;
}
