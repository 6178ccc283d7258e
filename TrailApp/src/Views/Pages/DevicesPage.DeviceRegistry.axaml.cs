using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Trail.Data.Domain;
using Trail.Data.Queries;
using Trail.Sync;
using Trail.Sync.Application;
using TrailApp.Converters;
using TrailApp.Services;
using TrailApp.ViewModels.Pages;

namespace TrailApp.Views.Pages;

/// <summary>
/// Settings → Devices. Lists every device-agent install we know about
/// and surfaces the two flows that need UI ceremony:
///   - "Set up Phone Link" enables the device's bridge service,
///     reads the bridge key, and shows a QR.
///   - "Transfer thoughts" picks a paired device + a source vault
///     and hands off to <see cref="ThoughtTransferService"/>.
///
/// Devices are unpaired naturally as part of the transfer; no manual
/// "Remove" button.
/// </summary>
public partial class DevicesPage : UserControl
{
    public DevicesPage()
    {
        InitializeComponent();
        Loaded += (_, _) => RefreshAll();
    }

    private void RefreshAll()
    {
        var svc = new DeviceRegistryService();
        var installed = svc.LoadInstalled();
        var paired = svc.LoadPaired();

        InstalledItems.ItemsSource = installed.Select(d => new
        {
            Name = d.DeviceName,
            Platform = d.Platform,
            LastSeen = $"Last seen {d.LastSeenAtUtc.ToLocalTime():g}",
            StatusText = d.LastSeenAtUtc > System.DateTime.UtcNow.AddMinutes(-15)
                ? "● Online" : "○ Offline"
        }).ToList();

        // Exactly one of the list and the empty-state text is visible.
        InstalledItems.IsVisible = installed.Count > 0;
        NoDevices.IsVisible = installed.Count == 0;

        var pairedRows = new List<object>();
        var pairedNames = new List<string>();
        foreach (var d in paired)
        {
            pairedRows.Add(new
            {
                Name = d.DeviceName,
                Detail = $"Paired {d.PairedAtUtc.ToLocalTime():g} · Last contact {d.LastContactAtUtc.ToLocalTime():g}"
            });
            pairedNames.Add(d.DeviceName);
        }
        PairedItems.ItemsSource = pairedRows;
        PairedSummary.Text = pairedNames.Count == 0
            ? "No phones currently paired with this thought-tree."
            : $"Paired with {string.Join(", ", pairedNames)}.";

        InstallPrompt.Text =
            "On your phone, install TrailPhoneLink from the folder on this PC:\n" +
            AppPaths.DeviceAgentDirectory;

        // The transfer hint shows only once the source combo holds a vault list; otherwise the
        // status is cleared.
        var hasSources = SourceVaultCombo.ItemsSource is List<Trail.Data.Domain.Vault>;
        TransferStatus.Text = hasSources
            ? "Pick a paired device and a source vault, then click Transfer."
            : "";
    }

    /// <summary>
    /// Row layout for a calendar entry: a coloured dot sized by the
    /// "CalendarDot" resource, followed by the calendar's name.
    /// </summary>
    private IDataTemplate BuildCalendarRowTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
            // Leaves the ellipse unsized when the resource is missing or isn't a double.
            if (this.TryFindResource("CalendarDot", out var dotSize) && dotSize is double size)
            {
                dot.Width = size;
                dot.Height = size;
            }
            // The fill binds to the row item's Color through the calendar brush converter.
            dot.Bind(Shape.FillProperty, new Binding("Color") { Converter = CalendarBrush.Instance });
            row.Children.Add(dot);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(label);

            return row;
        });

    private async void OnSetupPhoneLink(object? sender, RoutedEventArgs e)
    {
        try
        {
            var svc = new DeviceRegistryService();
            var wiring = svc.EnablePhoneTransfer();
            BridgeStatus.Text =
                $"Bridge listening on port {wiring.Port}.\n" +
                $"Key fingerprint: {Fingerprint(wiring.Key)}";

            // No QR image is rendered; the text fingerprint is the
            // secure fallback for first-time setup.
            QrPlaceholder.IsVisible = true;

            // The handler awaits nothing real; every step above runs synchronously.
            await Task.CompletedTask;
        }
        catch (System.Exception ex)
        {
            // Any failure in enabling the bridge or reading its key is shown in the status text
            // rather than thrown out of the async void handler.
            BridgeStatus.Text = $"Bridge setup failed: {ex.Message}";
        }
    }

    private async void OnPickExportFile(object? sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog
        {
            Title = "Pick device export file",
            Filters =
            {
                new FileDialogFilter { Name = "Trail device export", Extensions = { "zip", "tdexp" } }
            },
            AllowMultiple = false
        };
        var topLevel = TopLevel.GetTopLevel(this);
        var window = topLevel as Avalonia.Controls.Window;
        // Without a hosting Window the dialog is not shown and the path box is cleared.
        var paths = window is null
            ? null
            : await picker.ShowAsync(window);
        // A cancelled dialog returns null or no paths, which also clears the path.
        ImportFilePath.Text = paths?.Length > 0 ? paths[0] : "";
    }

    private void OnTransfer(object? sender, RoutedEventArgs e)
    {
        var device = DeviceCombo.SelectedItem as Device;
        if (device is null)
        {
            TransferStatus.Text = "Pick a paired device first.";
            return;
        }

        var importFile = ImportFilePath.Text;
        // Checks existence as well as blank text, since the path box can hold a path that no
        // longer exists.
        if (string.IsNullOrWhiteSpace(importFile) || !File.Exists(importFile))
        {
            TransferStatus.Text = "Pick the .zip export the phone gave you (or any .tdexp file).";
            return;
        }

        // The handoff is attributed to a "device:" prefixed actor built from the device name, so
        // two devices sharing a name map to the same actor.
        var deviceActorId = $"device:{device.DeviceName}";
        HandoffSummary summary;
        try
        {
            // The org context is disposed when the try block ends, before any UI refresh, so the
            // store is closed before RefreshAll reloads the registry.
            using var org = OrgContext.OpenDefaultOrg();
            var service = new ThoughtTransferService();
            summary = service.HandOff(importFile, deviceActorId, org.Store);
        }
        catch (System.Exception ex)
        {
            TransferStatus.Text = $"Transfer failed: {ex.Message}";
            return;
        }

        // Refresh pairings — every accepted handoff implicitly unpairs the device.
        RefreshAll();
        // Runs only after HandOff returned; a failed transfer returns early above and leaves the
        // bridge bound.
        new DeviceRegistryService().UnbindPhoneTransfer();

        // Zero upserts with zero conflicts is reported as "nothing transferred"; conflicts take
        // the place of the archive note, so the two notes never appear together.
        TransferStatus.Text =
            summary.ItemsUpserted == 0 && summary.Conflicts == 0
                ? "Phone already had every item. Nothing transferred."
                : $"Added {summary.ItemsUpserted} thought(s)." +
                  (summary.Conflicts == 0
                      ? " Phone data will be archived on its next sign-in (after the 30-day grace)."
                      : $" {summary.Conflicts} item(s) had edits on both sides — held as conflicts.");

        var mainVm = TopLevel.GetTopLevel(this)?.DataContext as TrailApp.ViewModels.MainViewModel;
        mainVm?.NotifyVaultsChanged();
    }

    /// <summary>
    /// 8 hex chars from the first 4 bytes of the key, grouped as
    /// `XXXX-XXXX`. Cheap to read aloud and basically impossible to
    /// collide for a single paired phone.
    /// </summary>
    private static string Fingerprint(byte[] key)
    {
        // The length check keeps the indexing below in range.
        if (key.Length < 4) return "(no key)";
        // Only the first four bytes show, as two groups of two hex bytes each; e.g. key bytes
        // 0x1A, 0x2B, 0x3C, 0x4D give "1A2B-3C4D". Keys shorter than four bytes get a placeholder
        // instead of throwing.
        return $"{key[0]:X2}{key[1]:X2}-{key[2]:X2}{key[3]:X2}";
    }
}
