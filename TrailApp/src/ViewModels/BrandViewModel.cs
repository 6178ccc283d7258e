using Trail.Engine.Processes;
using Trail.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// The Brand window, which lets a licensed user pick the wide and the square logo and say
/// whether the logo is a plate.
///
/// This view model writes the settings and reads them back.
///
/// A picked file is read once, here, as bytes. Only its file name is kept.
/// </summary>
public partial class BrandViewModel : ViewModelBase
{
    private readonly Func<Entitlements> _licences;

    /// <summary>
    /// The parameterless form reads the licences held at each load, not once at construction.
    /// </summary>
    public BrandViewModel() : this(() => Licences.Current) { }

    /// <summary>
    /// Reads a picked file as bytes.
    /// </summary>
    public Func<string, Task<byte[]>> ReadFile { get; set; } =
        path => File.ReadAllBytesAsync(path);


    /// <summary>
    /// Left null unless set, so the shared picker is used; setting it replaces the picker for this
    /// window alone.
    /// </summary>
    private IFolderPicker? _picker = null;
    public IFolderPicker Picker { get => _picker ?? AppServices.Picker; set => _picker = value; }

    private bool _loading;

    /// <summary>
    /// The last write, so it can be waited for.
    /// </summary>
    public Task Writing { get; private set; } = Task.CompletedTask;

    public BrandViewModel(Func<Entitlements> licences) => _licences = licences;

    // The loaded logo and its name, either of which is nothing when no logo has been made.

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsLogo), nameof(ShowsMarks), nameof(HasWide), nameof(WideText))] private byte[]? wide = null;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsSquare), nameof(RailShowsMark), nameof(HasSquare), nameof(SquareText))] private byte[]? square = null;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WideText))] private string wideName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SquareText))] private string squareName = "";
    [ObservableProperty] private bool plate = false;

    // The licence, which must stand before a logo is authored at all.

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsLogo), nameof(ShowsMarks), nameof(ShowsSquare), nameof(RailShowsMark), nameof(LicenceText))] private bool isLicensed = false;
    [ObservableProperty] private string licensedTo = "";

    /// <summary>False without a licence or without settings that may be written; the logo may then be seen but not changed.</summary>
    [ObservableProperty] private bool canEdit = false;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] private string message = "";

    /// <summary>Whether there is a message to show.</summary>
    public bool HasMessage => Message.Length > 0;


    public bool HasWide => Wide is not null;

    public bool HasSquare => Square is not null;

    /// <summary>
    /// The logo is drawn only where the platform supports it and a licence stands; otherwise the
    /// marks are shown in its place.
    /// </summary>
    public bool ShowsLogo => Platform.Support && IsLicensed && Wide is not null;

    public bool ShowsMarks => !ShowsLogo;

    public bool ShowsSquare => Platform.Support && IsLicensed && Square is not null;

    public bool RailShowsMark => !ShowsSquare;

    public string WideText => Wide is null ? Loc.T("brand.none") : WideName;

    public string SquareText => Square is null ? Loc.T("brand.none") : SquareName;

    public string LicenceText => IsLicensed
        ? Loc.T("brand.licensedTo", LicensedTo)
        : Loc.T("brand.needsLicence");

    public async Task LoadAsync()
    {
        Entitlements held = _licences();
        // Any licence in force counts; the licensee shown is the first of them, or nothing when
        // there is none.
        IsLicensed = held.InForce.Count > 0;
        LicensedTo = held.InForce.FirstOrDefault()?.Licensee.Display ?? "";

        // The logo and whether it is a plate, read from the settings.
        CompanyLogo logo = CompanyLogo.None;
        var space = AppServices.Processes;
        if (space is not null)
        {
            await using var db = space.OpenDb();
            logo = await Trail.Data.ProcessStore.LogoAsync(db);
            // Editing needs both settings that may be written and a licence; either missing leaves
            // the logo visible but fixed.
            CanEdit = space.CanEdit && IsLicensed;
        }
        else
        {
            CanEdit = false;
        }

        // Set while a loaded value is put in place, so OnPlateChanged does not write the plate
        // back as if the user had changed it.
        _loading = true;
        try
        {
            Wide = logo.Wide; WideName = logo.WideName;
            Square = logo.Square; SquareName = logo.SquareName;
            Plate = logo.Plate;
        }
        finally { _loading = false; }
    }


    [RelayCommand] private Task ChooseWideAsync() => ChooseAsync(LogoShape.Wide);

    [RelayCommand] private Task ChooseSquareAsync() => ChooseAsync(LogoShape.Square);

    /// <summary>
    /// Removal writes an empty name with no bytes, which reads back as no logo of that shape.
    /// </summary>
    [RelayCommand] private Task RemoveWideAsync() => WriteAsync("processes.logoWide", Trail.Data.ProcessStore.LogoValue("", null));

    [RelayCommand] private Task RemoveSquareAsync() => WriteAsync("processes.logoSquare", Trail.Data.ProcessStore.LogoValue("", null));

    private async Task ChooseAsync(LogoShape shape)
    {
        // Without edit rights or a picker nothing happens and no message is shown.
        if (!CanEdit || Picker is not { } picker) return;

        Message = "";

        var path = await picker.PickFileAsync(Loc.T("brand.pick"), "image");
        if (path is null) return;

        // Read before it is judged, and read whole, because the rules need the bytes and the
        // bytes are what go in.
        byte[] bytes;
        try { bytes = await ReadFile(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The log has the error; the operator has `brand.unreadable`, which says what happened.
            Problems.Log(error); Message = Loc.T("brand.unreadable"); return;
        }

        // Size and shape are judged on the bytes themselves, so a file that is not an image or has
        // the wrong proportions never reaches the settings.
        LogoProblem problem = LogoRules.Check(bytes, shape);
        if (problem != LogoProblem.None)
        {
            // Any problem not named here, including one added later, is reported as not an image.
            Message = problem switch
            {
                LogoProblem.TooLarge => Loc.T("brand.tooLarge", 512),
                LogoProblem.NotWide => Loc.T("brand.tooWide"),
                LogoProblem.NotSquare => Loc.T("brand.notSquare"),
                _ => Loc.T("brand.notImage"),
            };
            return;
        }

        // The name is all that survives of the path the picker gave: nothing of where the logo
        // came from is kept.
        string name = Path.GetFileName(path);
        await WriteAsync(shape == LogoShape.Wide ? "processes.logoWide" : "processes.logoSquare", Trail.Data.ProcessStore.LogoValue(name, bytes));
    }

    /// <summary>
    /// The write is started and not awaited here; it is kept in Writing, and nothing is written
    /// while LoadAsync is filling the properties.
    /// </summary>
    partial void OnPlateChanged(bool value) { if (!_loading) WriteAsync("processes.logoPlate", System.Text.Json.JsonSerializer.SerializeToElement(value)); }

    /// <summary>
    /// Writes one setting and keeps the write in <see cref="Writing"/>.
    /// </summary>
    private Task WriteAsync(string setting, System.Text.Json.JsonElement value) => Writing = WriteSettingAsync(setting, value);

    private async Task WriteSettingAsync(string setting, System.Text.Json.JsonElement value)
    {
        // Checked again at write time, because CanEdit may have fallen since the command began,
        // and a plate change reaches here without passing ChooseAsync.
        if (!CanEdit || AppServices.Processes is not { } space) return;

        Message = "";
        try
        {
            await using var db = space.OpenDb();
            // Without a writer nothing is written, and neither Changed nor the read-back happens.
            if (space.WriterFor(db) is not { } writer) return;

            await writer.EditAsync("setting", Trail.Data.Mapping.SettingUid(setting), new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["name"] = System.Text.Json.JsonSerializer.SerializeToElement(setting),
                ["value"] = value,
            });
        }
        catch (Exception error) when (Problems.FolderAway(error) || PlacesViewModel.IsFolderTrouble(error))
        {
            // Nothing was written, so the logo is read back as it stands.
            Problems.Log(error); Message = Loc.T("error.FolderAway");
            // The message is set before the read-back, and LoadAsync does not clear it, so it
            // stays on screen.
            await LoadAsync(); return;
        }

        Changed?.Invoke();

        // Read back, so what is drawn is what is filed and not what was typed.
        await LoadAsync();
    }

    /// <summary>
    /// Raised after a setting has been written.
    /// </summary>
    public event Action? Changed;
}
