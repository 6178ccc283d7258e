/*
 * Avalonia user control whose constructor builds the controls declared in its markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class StatisticsView : UserControl
{
    public StatisticsView() => InitializeComponent();
}
