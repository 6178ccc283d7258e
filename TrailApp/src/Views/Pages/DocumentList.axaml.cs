/*
 * Avalonia page control that loads its markup-defined layout when constructed.
 */
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

#nullable disable
namespace TrailApp.Views.Pages;

public partial class DocumentList: global::Avalonia.Controls.UserControl
{
    public DocumentList()
    {
        // Loads the markup layout, so child controls exist before use.
        InitializeComponent();
    }
}
