/*
 * Lets the user tick one kind of trip sheet and save it as a PDF through the folder picker. Open
 * must run first to set the board and trip, and SaveAsync does nothing until both are set and a
 * Picker is given. SaveAsync reads the trip's summary from the database on a worker thread, then
 * builds the PDF bytes on another through Pdf, and then hands the bytes to the picker. Message
 * reports the saved path or the failure. Pdf picks the builder for the kind, and only the trip
 * document gets its pictures through WithPictures.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Travel;
using Trail.Engine.Travel.Sheets;
using Trail.Print.Layout;
using Trail.Print.Sheets;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One kind of sheet you can print.</summary>
public sealed partial class SheetChoice : ObservableObject
{
    public SheetChoice(SheetKind kind)
    {
        Kind = kind;
        // Label and About are looked up once, with keys built from the enum name, and they have no
        // setter, so they keep the text of the language in use when the choice was made.
        Label = Loc.T($"print.kind.{kind}");
        About = Loc.T($"print.about.{kind}");
    }

    public SheetKind Kind { get; }
    public string Label { get; }
    public string About { get; }

    [ObservableProperty] private bool isChosen;
}

/// <summary>
///     The print sheet: pick what you want on paper — the travel book, the booking sheet, the cost
///     sheet — and save it as a PDF. The sheet is built in <c>Trail.Engine.Travel.Sheets</c> and set
///     down onto paper through <c>Trail.Print.Sheets</c>. The pictures are added here.
/// </summary>
public sealed partial class PrintSheetViewModel : ViewModelBase
{
    /// <summary>Where they are saved.</summary>
    public IFolderPicker? Picker { get; set; }

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isBusy;

    public PrintSheetViewModel()
    {
        foreach (SheetKind kind in Enum.GetValues<SheetKind>())
            Choices.Add(new SheetChoice(kind));
        // The first enum value starts ticked, and Choose keeps exactly one choice ticked from then
        // on, which SaveAsync relies on.
        Choices[0].IsChosen = true;
    }

    /// <summary>The sheets you can tick.</summary>
    public System.Collections.ObjectModel.ObservableCollection<SheetChoice> Choices { get; } = new();

    private TravelBoard? _board;
    private Trip? _trip;

    public string Heading => Loc.T("print.title");

    /// <summary>Show the dialog for this trip.</summary>
    public void Open(TravelBoard board, Trip trip)
    {
        _board = board;
        _trip = trip;
        Message = "";
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    /// <summary>Tick this sheet — they are set of radio buttons, only the chosen one is printed.</summary>
    [RelayCommand]
    private void Choose(SheetChoice? choice)
    {
        if (choice is null) return;
        // Every other choice is cleared, so the choices act as radio buttons; a null parameter
        // leaves the current tick as it is.
        foreach (SheetChoice c in Choices) c.IsChosen = ReferenceEquals(c, choice);
    }

    /// <summary>Save the chosen sheet as a PDF.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // The fields are copied into locals so that the lambdas and later steps use one trip and
        // board, even if Open runs again while the save is awaiting.
        Trip? trip = _trip;
        TravelBoard? board = _board;
        if (trip is null || board is null || Picker is null) return;
        // First only works because exactly one choice is always ticked.
        SheetKind kind = Choices.First(c => c.IsChosen).Kind;

        IsBusy = true;
        try
        {
            // The summary the PDF sheet shows is kept in the trip database — it runs on a thread of
            // its own, and the trip file is opened for the job (see AppServices.OpenDb).
            string summary = await Task.Run(async () =>
            {
                await using TrailDb db = AppServices.OpenDb();
                // The database opened for this read is disposed as soon as the lambda finishes.
                return await Stores.ParaSummaryAsync(db, trip.Path);
            });

            // The summary goes into the note body, which Pdf uses only for the trip document; the
            // booking and cost sheets ignore it.
            byte[] pdf = await Task.Run(() => Pdf(kind, board, trip, Trail.Engine.Text.SummaryBlock.WithSummary("", summary)));
            string? saved = await Picker.SaveFileAsync(
                Heading, Loc.T($"print.file.{kind}", trip.Title) + ".pdf", pdf, SaveKind.Pdf);
            // A null path means the picker was dismissed; Message keeps its earlier text, and the
            // finally block still clears IsBusy.
            if (saved is null) return;
            Message = Loc.T("print.saved", saved);
        }
        catch (IOException ex)
        {
            // Only IO and access errors become a message; any other exception leaves this method
            // after IsBusy is reset.
            Message = Loc.T("print.failed", ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            Message = Loc.T("print.failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The sheet with the trip's pictures, as file paths.</summary>
    private static TripDocument WithPictures(TripDocument sheet, Trip trip)
    {
        string? hero = File(trip.Image);
        // The with-copy leaves the built sheet untouched. The hero is replaced only when the trip
        // image resolves to a file, and it keeps the sheet's caption. The gallery is always
        // rebuilt from trip.Gallery, even for entries whose File is null.
        TripDocument copy = sheet with
        {
            Hero = hero is not null ? new TripDocumentPicture(hero, sheet.Hero?.Caption ?? "") : sheet.Hero,
            Gallery = trip.Gallery.Select(p => new TripDocumentPicture(File(p.Image), p.Caption)).ToList(),
        };
        return copy;
    }

    /// <summary>The sheet as a PDF document — what <see cref="SaveAsync"/> saves.</summary>
    public static byte[] Pdf(SheetKind kind, TravelBoard board, Trip trip, string noteBody)
    {
        var words = AppSheetWords.Instance;
        // Every sheet is priced against CHF as the home currency.
        var settings = new SheetSettings(HomeCurrency: "CHF");
        string print = AppServices.Today;
        // The PDF's info uses the same localized name that SaveAsync suggests as the file name.
        PdfInfo info = SheetFrames.Info(Loc.T($"print.file.{kind}", trip.Title));
        switch (kind)
        {
            case SheetKind.Booking:
                BookingSheet booking = Trail.Engine.Travel.Sheets.BookingSheets.For(board, trip, words, settings, print);
                // Each branch runs the sheet's footer through SheetFrames.Credit before rendering.
                return BookingSheetPdf.Pdf(booking with { Footer = SheetFrames.Credit(booking.Footer) }, info);

            case SheetKind.Costs:
                CostSheet costs = Trail.Engine.Travel.Sheets.CostSheets.For(board, trip, words, settings, print);
                return CostSheetPdf.Pdf(costs with { Footer = SheetFrames.Credit(costs.Footer) }, info);

            // Every kind other than Booking and Costs, the travel book among them, is printed as
            // the trip document.
            default:
                TripDocument document = WithPictures(
                    Trail.Engine.Travel.Sheets.TripDocuments.Build(board, trip, noteBody, words, settings, print), trip);
                return TripDocumentPdf.Pdf(document with { Footer = SheetFrames.Credit(document.Footer) }, info);
        }
    }

    /// <summary>The picture a picture view names, as a file path.</summary>
    internal static string? File(string? path) => new PictureView(path).File;
}
