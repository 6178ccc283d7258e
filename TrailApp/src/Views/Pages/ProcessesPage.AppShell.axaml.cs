/*
 * Loads the page's markup, then sets a new ProcessesViewModel as its data context, built from
 * either the static AppShell.Instance or a shell the caller passes in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Trail.Engine;
using Trail.Ui;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.ViewModels.Items;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
    public ProcessesPage()
    {
        InitializeComponent();
        DataContext = new ProcessesViewModel(AppShell.Instance);
    }

    /// <summary>
    /// Lets the caller choose the shell instead of using the static AppShell.Instance.
    /// </summary>
    public ProcessesPage(AppShell shell)
    {
        InitializeComponent();
        DataContext = new ProcessesViewModel(shell);
    }
}
