/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class RetirementSheets : UserControl
{
    public RetirementSheets()
    {
        // Named elements from the markup exist only after this call.
        InitializeComponent();
    }
}
