/*
 * Creates the backup page control, filling it from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

public partial class BackupPage : UserControl
{
    public BackupPage() => AvaloniaXamlLoader.Load(this);
}
