/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TrailApp.ViewModels.Dialogs;
using TrailApp.ViewModels.Pages;
using TrailApp.Services;
using TrailApp.Views.Pages.Common;

namespace TrailApp.Views.Pages;

public partial class MoneyLists : UserControl
{
    public MoneyLists()
    {
        // Named controls from the markup are unusable until this call completes.
        InitializeComponent();
    }
}
