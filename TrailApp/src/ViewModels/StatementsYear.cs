using System.Collections.ObjectModel;
using System.Globalization;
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

/// <summary>One choice for "is this year's tax statement covered?".</summary>
public sealed record CoverChoice(int? Number, string Label);

/// <summary>
/// One year: a tax statement to hand in, or a certificate that says why none
/// is owed. A covering certificate stands in for the statement — the
/// <c>coveredBy</c> field names the earlier year whose certificate covers
/// this one — so the year is then <i>covered</i> and complete without a
/// statement ("nothing owed").
/// </summary>
public partial class StatementYearRow: ObservableObject, IDocumentHolder
{
  public StatementYearRow(
    int account, string title, int year, IReadOnlyList<string> paths,
    bool canEdit, Func<Task> written, Action<string> failed,
    int? covered = null, IReadOnlyList<CoverChoice>? choices = null,
    bool isCertificate = false, bool isNotNeeded = false)
  {
    _account = account;
    _title = title;
    _written = written;
    _failed = failed;
    _isCertificate = isCertificate;

    Year = year;
    Label = year.ToString(CultureInfo.InvariantCulture);
    CanEdit = canEdit;
    Documents = new(paths.Select(DocumentItem.Of));
    // Any one of documents, a cover year or a not-needed answer makes the year complete.
    IsMissing = paths.Count == 0 && covered is null && !isNotNeeded;
    IsNotNeeded = isNotNeeded;
    CoveredText = covered is null
      ? ""
      : Loc.T("years.coveredBy", covered.Value);
    AddLabel = isCertificate ? Loc.T("statements.addCertificate") : Loc.T("statements.add");
    Choices = choices ?? [new CoverChoice(null, Loc.T("statements.own"))];
    // First throws unless the choices include one whose Number equals covered; for an uncovered
    // year that is the choice with a null Number.
    _cover = Choices.First(c => c.Number == covered);
    IsCovered = covered is not null;
  }

  public int Year { get; }
  public string Label { get; }
  public bool CanEdit { get; }
  public ObservableCollection<DocumentItem> Documents { get; }
  public IReadOnlyList<DocumentItem> CoverDocuments { get; } = [];

  /// <summary>
  /// No statement for this year, and neither a covering certificate nor a
  /// not-needed answer — so incomplete.
  /// </summary>
  public bool IsMissing { get; }

  /// <summary>
  /// The year's answer is recorded as not needed, so its hand-in is off and
  /// complete.
  /// </summary>
  public bool IsNotNeeded { get; }

  public bool CanAdd => CanEdit && !IsNotNeeded;

  /// <summary>A covering certificate holds this year complete.</summary>
  public bool IsCovered { get; }

  /// <summary>"Covered by {year}'s certificate", empty when it is not covered.</summary>
  public string CoveredText { get; }

  /// <summary>"Add certificate" for a year that takes one.</summary>
  public string AddLabel { get; }

  /// <summary>
  /// Offering a cover only makes sense with no documents of its own and with at least one option
  /// besides the single choice that is always present.
  /// </summary>
  public bool CanChooseCover => CanAdd && Documents.Count == 0 && Choices.Count > 1;

  public IReadOnlyList<CoverChoice> Choices { get; }

  public CoverChoice Cover
  {
    get => _cover;
    set
    {
      // Ignoring an equal value keeps a rebinding of the same choice from writing the row again.
      if (value is null || value == _cover)
        return;
      _cover = value;
      OnPropertyChanged();
      // A property setter cannot await, so the write runs unobserved; its outcome reaches the user
      // only through the owner's refresh.
      _ = SetCoverAsync(value.Number);
    }
  }

  private string About => AccountStatements.About(_account, Year);

  [RelayCommand]
  private async Task AddDocumentAsync()
  {
    if (!CanAdd || AppServices.Picker is not { } picker)
      return;

    var chosen = await picker.PickFilesAsync(_isCertificate
      ? Loc.T("statements.pickCertificate")
      : Loc.T("statements.pickTaxStatement"), "*");
    if (chosen.Count == 0)
      return;

    try
    {
      var folder = AccountStatements.Folder(
        _account, _title, Year.ToString("D4", CultureInfo.InvariantCulture),
        _isCertificate);
      foreach (var source in chosen)
        Documents.Add(DocumentItem.Of(AppServices.AddAttachment(source, folder)));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _failed(Loc.T("documents.addFailed", ex.Message));
    }

    await WriteAsync(new Dictionary<string, JsonElement>
    {
      ["documentPaths"] = JsonSerializer.SerializeToElement(Documents.Select(d => d.Path)),
    });
  }

  [RelayCommand]
  private async Task RemoveDocumentAsync(DocumentItem? item)
  {
    if (!CanEdit || item is null || !Documents.Remove(item))
      return;
    await WriteAsync(new Dictionary<string, JsonElement>
    {
      ["documentPaths"] = JsonSerializer.SerializeToElement(Documents.Select(d => d.Path)),
    });
  }

  IRelayCommand<DocumentItem> IDocumentHolder.RemoveDocumentCommand => RemoveDocumentCommand;

  [RelayCommand]
  private Task OpenDocumentAsync(DocumentItem? item) => DocumentItem.OpenAsync(item);

  /// <summary>
  /// Records the choice and tells the owner to refresh.
  /// </summary>
  private Task SetCoverAsync(int? number) =>
    WriteAsync(new Dictionary<string, JsonElement>
    {
      ["coveredBy"] = JsonSerializer.SerializeToElement(number),
    });

  /// <summary>
  /// Saves the year's row (creating it) with <paramref name="fields"/> plus the
  /// year's about, then tells the owner.
  /// </summary>
  private async Task WriteAsync(Dictionary<string, JsonElement> fields)
  {
    // Every write path funnels through here, so this guard also covers cover changes made through
    // the setter.
    if (!CanEdit)
      return;
    // The about field is added to every write so the row can always be traced back to its account
    // and year, whichever fields changed.
    fields["about"] = JsonSerializer.SerializeToElement(About);
    await using var db = AppServices.OpenDb();
    if (AppServices.WriterFor(db) is not { } writer)
      return;
    await writer.EditAsync("accountStatements", Mapping.AccountStatementsUid(About),
      fields);

    // The owner is told only after a successful write; it rebuilds the rows, which is how
    // IsMissing and IsCovered, fixed at construction, catch up.
    await _written();
  }

  private readonly int _account;
  private readonly string _title;
  private readonly Func<Task> _written;
  private readonly Action<string> _failed;
  private readonly bool _isCertificate;
  private CoverChoice _cover;
}
