/*
 * Builds the process sheet control, loading its markup through InitializeComponent.
 */
using Avalonia.Controls;

namespace TrailApp.Views;

public partial class ProcessSheet : UserControl
{
    public ProcessSheet()
    {
        InitializeComponent();
    }
}
