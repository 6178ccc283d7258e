using Avalonia.Controls;

namespace TrailApp.Views.Pages;

/// <summary>The business's value lists, on the business tab of Settings &gt; Devices.</summary>
public partial class BusinessListsView : UserControl
{
    public BusinessListsView() => InitializeComponent();
}
