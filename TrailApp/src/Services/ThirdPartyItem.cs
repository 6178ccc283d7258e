using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using Trail.Ui;

namespace TrailApp.Services;

/// <summary>
/// One third-party component on the About screen: its name, version and licence, and the licence
/// text itself, which <see cref="ToggleTextCommand"/> fetches the first time it is asked for.
/// </summary>
public sealed partial class ThirdPartyItem : ObservableObject
{
    private readonly ThirdPartyComponent _component;

    public ThirdPartyItem(ThirdPartyComponent component)
    {
        _component = component;
        Title = $"{component.Name} {component.Version}";
        Licence = component.Licence;
        Copyright = component.Copyright;
    }

    /// <summary>The name, and the version shipped, on one line.</summary>
    public string Title { get; }

    /// <summary>The short name of the licence, as the component gives it.</summary>
    public string Licence { get; }

    /// <summary>Who the component is copyright to, if the licence names them.</summary>
    public string? Copyright { get; }

    /// <summary>Whether the licence text is shown.</summary>
    [ObservableProperty] private bool _isTextShown;

    /// <summary>
    /// The licence text, reflowed, or — when it could not be read — the path it was looked for at.
    /// Null until <see cref="ToggleTextCommand"/> first runs.
    /// </summary>
    [ObservableProperty] public partial string? Text { get; private set; }

    [RelayCommand]
    private void ToggleText()
    {
        if (Text is null)
        {
            // The text is read once; later toggles only flip visibility, so a file that changes
            // while the app runs is not read again.
            string? body = ThirdParty.Text(_component.TextPath);
            // A licence file that cannot be read still leaves something to show: its path, so the
            // text is never null after the first toggle.
            Text = body is null ? _component.TextPath : ThirdParty.Reflowed(body);
        }
        // The first toggle both loads the text and shows it, since the flag starts false.
        IsTextShown = !IsTextShown;
    }
}
