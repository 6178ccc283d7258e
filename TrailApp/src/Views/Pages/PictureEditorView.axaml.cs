/*
 * Avalonia user control whose visual layout comes entirely from its markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class PictureEditorView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the markup-defined tree before the control is used.
    /// </summary>
    public PictureEditorView() => InitializeComponent();
}
