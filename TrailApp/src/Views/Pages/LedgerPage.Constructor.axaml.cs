/*
 * Creates the ledger page control and loads its markup-defined content on construction.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class LedgerPage : UserControl
{
    public LedgerPage()
    {
        // Builds the page's content from its markup.
        InitializeComponent();
    }
}
