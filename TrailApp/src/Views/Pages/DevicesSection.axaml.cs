using Avalonia.Controls;

namespace TrailApp.Views.Pages;

/// <summary>Settings' devices section: a tab per space, each with its <see cref="DevicesPage"/>.</summary>
public partial class DevicesSection : UserControl
{
    public DevicesSection() => InitializeComponent();
}
