/*
 * Avalonia user control whose constructor only builds its content from the paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.DependencyInjection;
using TrailApp.Services;
using TrailApp.ViewModels.Pages;

namespace TrailApp.Views.Pages;

public partial class ParaPage : UserControl
{
    public ParaPage()
    {
        // Must run first, so that controls declared in the markup exist before any code uses them.
        InitializeComponent();
    }
}
