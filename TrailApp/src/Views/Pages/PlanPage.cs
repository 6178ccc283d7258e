using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using TrailApp.Services;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    public PlanPage()
    {
        // Builds the controls from PlanPage.Calendar.axaml, whose bindings expect a MainViewModel
        // DataContext.
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // What the plan copies goes on the system's clipboard as text as well.
        if (DataContext is not MainViewModel main) return;
        main.Plan.CopiedText -= Copied;
        main.Plan.CopiedText += Copied;
    }

    private async void Copied(string text)
    {
        try
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
        }
        catch (Exception bad)
        {
            Problems.Log(bad);
        }
    }
}
