/*
 * A toggle for one device health source; a change to IsChosen notifies bindings and then tells the
 * page.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

// One choice in the "Read from" panel: a service, with its state.
public class HealthSourceChoice : ObservableObject
{
    private readonly HealthViewModel _page;
    private bool _isChosen;

    public HealthSourceChoice(Services.DeviceHealthSource source, bool chosen, HealthViewModel page)
    {
        Source = source;
        _page = page;
        _isChosen = chosen;
    }

    public Services.DeviceHealthSource Source { get; }
    public string Name => Source.Name;

    public bool IsChosen
    {
        get => _isChosen;
        set
        {
            // SetProperty returns false for an unchanged value, so the page hears only real
            // changes; the constructor never calls it.
            if (!SetProperty(ref _isChosen, value)) return;
            _page.ChooseSource(this, value);
        }
    }
}
