/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class ParaPage : UserControl {
    public ParaPage() {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
