using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
}
