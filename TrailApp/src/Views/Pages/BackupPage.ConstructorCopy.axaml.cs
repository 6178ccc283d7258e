/*
 * Backs an Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class BackupPage : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup, building the page's child controls.
    /// </summary>
    public BackupPage() => InitializeComponent();
}
