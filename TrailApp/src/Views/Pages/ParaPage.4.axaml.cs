using Avalonia.Controls;
using Avalonia.Interactivity;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ParaPage : UserControl
{
}
