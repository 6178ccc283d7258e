using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using global::Trail.Data;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// One calendar's row, with everything the screen says about it: its connection, its mirror onto
/// the device, what that mirror is doing, and the picker while the device is chosen.
/// </summary>
public partial class CalendarRow : ObservableObject
{
    // Set while this row sets its own alert, so that doesn't count as the person
    // choosing one — only a real choice of alert is passed on.
    bool _settingAlert;
    /// <summary>
    /// Stays true while the constructor assigns IsShown, so loading the saved visibility does not
    /// call _shown as though the person had just shown or hidden the calendar.
    /// </summary>
    bool _loading = true;
    readonly Func<CalendarRow, Task> _shown;

    public CalendarRow(SpaceCalendar calendar, IReadOnlyList<CalendarColorChoice> colors,
        Func<CalendarRow, Task> shown)
    {
        Calendar = calendar;
        Colors = colors;
        _shown = shown;
        Name = calendar.Name;
        // A colour key with no matching choice falls back to the first one, so colors must hold at
        // least one entry or this throws.
        Color = colors.FirstOrDefault(c => c.Key == calendar.Color) ?? colors[0];
        IsShown = !calendar.IsHidden;
        // Cleared only after every initial value is set; from here on each change of IsShown is
        // passed to _shown.
        _loading = false;
    }

    public SpaceCalendar Calendar { get; }
    public IReadOnlyList<CalendarColorChoice> Colors { get; }
    public string SpaceName => Calendar.SpaceName;
    public bool CanEdit => Calendar.Space.CanEdit;

    [ObservableProperty] string name;
    [ObservableProperty] CalendarColorChoice color;
    [ObservableProperty] bool isShown;
    [ObservableProperty] bool isConfirmingRemove;
    [ObservableProperty] string removeText = "";

    /// <summary>Where this calendar reads its events from, if anywhere.</summary>
    public CalendarConnection Connection => Calendar.Connection;
    public bool IsConnected => Connection is not null;
    /// <summary>
    /// Offered only while nothing else is going on: no connection yet, none being made, and no
    /// device being chosen. The two flags below raise this change.
    /// </summary>
    public bool CanConnect => CanEdit && !IsConnected && !IsConnecting && !IsChoosingDevice;

    /// <summary>Whether this device does the reading of it, here.</summary>
    public bool ReadsHere =>
        Connection is not null && Connection.Reader == Calendar.Space.Device.Profile.DeviceId;

    /// <summary>Everything to read it now.</summary>
    public bool CanReadNow => CanEdit && ReadsHere;

    /// <summary>It's read somewhere else, and this is where to read it now instead.</summary>
    public bool CanTakeOver => CanEdit && IsConnected && !ReadsHere && Connection?.IsDevice == false;

    /// <summary>Asking the device is offered only where there's one to be asked.</summary>
    public bool CanConnectDevice => CanConnect && HasDeviceCalendars;
    /// <summary>
    /// Set once when the row is made. Nothing raises a change for it, so CanConnectDevice follows
    /// only CanConnect.
    /// </summary>
    public bool HasDeviceCalendars { get; init; }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConnect), nameof(CanConnectDevice))]
    bool isChoosingDevice;
    [ObservableProperty] DeviceCalendar? deviceChoice;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConnect), nameof(CanConnectDevice))]
    bool isConnecting;
    [ObservableProperty] string address = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasConnectionMessage))]
    string connectionMessage = "";
    public bool HasConnectionMessage => ConnectionMessage.Length > 0;

    /// <summary>This device is reading its address now, in the background.</summary>
    [ObservableProperty] bool isReading;

    /// <summary>What it's read from, and which device does the reading.</summary>
    public string ReadsFrom
    {
        get
        {
            var connection = Connection;
            if (connection is null) return "";
            // Both texts name the reader, with this device shown as such, so the person can see
            // where the reading happens.
            if (!connection.IsDevice)
                return Loc.T("calendars.readsFrom", connection.Shown,
                    ReadsHere ? Loc.T("calendars.thisDevice") : connection.ReaderName);
            return Loc.T("calendars.readsFromDevice", connection.Shown,
                ReadsHere ? Loc.T("calendars.thisDevice") : connection.ReaderName);
        }
    }

    /// <summary>When was the last time it was read, and how it went.</summary>
    public string LastText
    {
        get
        {
            var connection = Connection;
            if (connection is null) return "";
            var last = CalendarReader.LastReadOf(connection);
            // A missing, empty or unparseable time reads as never read, even when a last result
            // exists.
            if (last is not { Length: > 0 }
                || !DateTimeOffset.TryParse(last, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                return Loc.T("calendars.neverRead");

            var result = connection.LastResult;
            // A failure outranks the counts, so a failed read never shows its new, changed,
            // answered or gone numbers.
            if (result is not null && result.Failed)
                return Loc.T("calendars.lastFailed", Formats.Moment(when.LocalDateTime), Why(result.Error));
            // Without a result there are no counts to show, only the time of the read.
            return result switch
            {
                null => Loc.T("calendars.lastReadPlain", Formats.Moment(when.LocalDateTime)),
                _ => Loc.T("calendars.lastRead", Formats.Moment(when.LocalDateTime),
                    result.New, result.Changed, result.Answered, result.Gone),
            };
        }
    }

    /// <summary>Whether publishing onto the device is offered for this row.</summary>
    public bool CanMirror { get; init; }

    /// <summary>Where to publish it — a calendar on the device, or a new one there.</summary>
    [ObservableProperty] DeviceCalendar? mirrorChoice;

    /// <summary>The picker for where it is published is open.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStartMirror))]
    bool isChoosingMirror;

    /// <summary>Where this calendar is published — blank when it isn't.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsMirroring), nameof(CanStartMirror), nameof(MirrorToText))]
    string mirrorTo = "";
    public bool IsMirroring => MirrorTo.Length > 0;
    /// <summary>
    /// Offered once per row: not while it is already published, and not while the picker is open.
    /// </summary>
    public bool CanStartMirror => CanMirror && !IsMirroring && !IsChoosingMirror;
    public string MirrorToText => Loc.T("calendars.publishTo", MirrorTo);
    public ObservableCollection<DeviceCalendar> DeviceChoices { get; } = new();
    public ObservableCollection<DeviceCalendar> MirrorChoices { get; } = new();

    /// <summary>What the mirror says about itself right now — last checked when.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMirrorStatus))]
    string mirrorStatus = "";
    public bool HasMirrorStatus => MirrorStatus.Length > 0;

    /// <summary>The alert chosen for the events of this calendar.</summary>
    [ObservableProperty] AlertChoice? alert;
    public IReadOnlyList<AlertChoice> Alerts { get; init; } = Array.Empty<AlertChoice>();

    /// <summary>Called when the person picks an alert for this row.</summary>
    public Action<CalendarRow>? AlertPicked { get; init; }

    // Tells the screen when this calendar is shown or hidden.
    partial void OnIsShownChanged(bool value)
    {
        // The task is discarded, so a failure in _shown is never seen here and the row keeps the
        // new value anyway.
        if (!_loading) _ = _shown(this);
    }

    partial void OnAlertChanged(AlertChoice? value)
    {
        // Setting Alert back to null never counts as a pick, and neither does a value set through
        // ShowAlert.
        if (!_settingAlert && value is not null) AlertPicked?.Invoke(this);
    }

    /// <summary>
    /// Shows a stored alert without reporting it as chosen. If the choice equals the current one,
    /// no change fires and the flag just goes up and down.
    /// </summary>
    public void ShowAlert(AlertChoice choice)
    {
        _settingAlert = true;
        Alert = choice;
        _settingAlert = false;
    }

    /// <summary>
    /// Any code not listed, null included, reads as not allowed.
    /// </summary>
    public static string Why(string? error) => error switch
    {
        "unreachable" => Loc.T("calendars.why.unreachable"),
        "notCalendar" => Loc.T("calendars.why.notCalendar"),
        "folderAway" => Loc.T("calendars.why.folderAway"),
        "badAddress" => Loc.T("calendars.why.badAddress"),
        "notHere" => Loc.T("calendars.why.notHere"),
        "calendarGone" => Loc.T("calendars.why.calendarGone"),
        _ => Loc.T("calendars.why.notAllowed"),
    };
}
