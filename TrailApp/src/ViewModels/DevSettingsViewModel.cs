using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.IO;
using Trail.Data;
using Trail.Engine;

namespace TrailApp.ViewModels;

/// <summary>
/// Drives the dev-only « Settings » dialog: shows where the app reads
/// rule context from (file path + status), and a live preview of the
/// active rules as the app sees them right now.
/// </summary>
public partial class DevSettingsViewModel : ViewModelBase
{
    private readonly Trail.Ui.ThemeManager _theme = AppCore.Theme;

    [ObservableProperty]
    private string _sourcePath = "";

    [ObservableProperty]
    private string _currentPath;

    [ObservableProperty]
    private string _dbName;

    [ObservableProperty]
    private string _rulesPreview = "";
    [ObservableProperty]
    private string _rulesGrid = "";

    [ObservableProperty]
    private string _ccCredentials;

    [ObservableProperty]
    private string _basestyle;

    [ObservableProperty]
    private Dictionary<string, Bsv>? _styleMap;
    public DevSettingsViewModel()
    {

        // Read the host path straight from the engine — no need to round-trip
        // through AppSettings or compose the same cascade here.
        SourcePath = AppRuntime.HostPath;

        // Show the path the engine actually resolved (equals SourcePath when
        // the host path's non-blank — the common case). Only when the host
        // path's blank do we annotate "(walked up)" because the engine
        // recovered via filesystem walk-up.
        CurrentPath = string.IsNullOrEmpty(AppRuntime.HostPath)
            ? $"(walked up) {AppRuntime.DbPath}"
            : AppRuntime.DbPath;

        // Only checks that the credentials file exists; its contents are not read or validated
        // here.
        _ccCredentials                  = System.IO.File.Exists(AppCore.Database.CreditialsFileName) ? "Sheets API credentials exist" : "Sheets API credentials are absent. Find credentials_cc.json and copy it to AppData\\Roaming\\RemoteTimeTraveller\\, then select Pull in Settings Sync tab." ;
        // Reuse ThemeManager's `:root` parser — single source of truth
        // for the Trail palette, no second copy in this VM.
        _basestyle                      = _theme.BuildBaseStyle();
        // Assigned through the generated property, so the dictionary is never null when the loop
        // below runs.
        StyleMap                        = _theme.BuildStyleMap();

        // Built by repeated concatenation: one line per section key, one line per entry as "key :
        // property : value", then a blank line between sections.
        RulesPreview = "";
        foreach (var section in StyleMap) 
        { 
            RulesPreview += $"{section.Key}\n";
            foreach( var colours in section.Value) 
            {
                RulesPreview += $"{colours.Key} : {colours.Value.Property} : {colours.Value.Value} \n"; 
            }
            RulesPreview += $"\n"; 
        }
    }
}
