/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TrailApp.Views.Pages;

public partial class NoteTextView : UserControl
{
    public NoteTextView()
    {
        InitializeComponent();
    }
}
