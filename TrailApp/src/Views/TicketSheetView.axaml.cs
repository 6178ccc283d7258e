/*
 * Code-behind for an Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views;

public partial class TicketSheetView : UserControl
{
    public TicketSheetView()
    {
        // Builds the markup's controls; named controls stay unset until this runs.
        InitializeComponent();
    }
}
