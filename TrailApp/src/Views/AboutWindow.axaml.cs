using Avalonia.Controls;

namespace TrailApp.Views;

/// <summary>
/// The about box: the AboutView in a scroller, sized to its content up to a maximum height, with Close
/// docked below it so the button stays on screen however long the content is.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow() => InitializeComponent();

    /// <summary>
    /// IsDefault and IsCancel on the button both route here, so Enter and Escape close the window
    /// the same way a click does.
    /// </summary>
    void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
