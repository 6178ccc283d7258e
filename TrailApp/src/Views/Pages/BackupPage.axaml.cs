/*
 * Avalonia user control whose constructor builds its content from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TrailApp.Views.Pages;

public partial class BackupPage : UserControl
{
    public BackupPage()
    {
        // Without this call the page shows nothing.
        InitializeComponent();
    }
}
