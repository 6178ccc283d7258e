using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using TrailApp.Localization;

namespace TrailApp.Views;

/// <summary>
/// The question an editor asks when it is left with changes: keep editing, or discard them. Its data
/// context is the editor's <see cref="ViewModels.UnsavedChanges"/>; it shows while that one is asking.
/// </summary>
public class UnsavedQuestion : UserControl
{
    public UnsavedQuestion()
    {
        var keep = new Button { Content = Loc.T("unsaved.keepEditing") };
        keep.Bind(Button.CommandProperty, new Binding(nameof(ViewModels.UnsavedChanges.KeepEditingCommand)));
        var discard = new Button { Content = Loc.T("unsaved.discard") };
        discard.Classes.Add("theme-btn");
        discard.Bind(Button.CommandProperty, new Binding(nameof(ViewModels.UnsavedChanges.DiscardCommand)));
        var question = new TextBlock { Text = Loc.T("unsaved.question"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(keep);
        buttons.Children.Add(discard);
        Content = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(20, 10), Children = { question, buttons } };
        Bind(IsVisibleProperty, new Binding(nameof(ViewModels.UnsavedChanges.IsAsking)));
    }
}
