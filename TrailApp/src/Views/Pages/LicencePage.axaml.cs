/*
 * Avalonia page control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class LicencePage : UserControl
{
	public LicencePage()
	{
		InitializeComponent();
	}
}
