using System;
using Avalonia.Controls;

namespace TrailApp.Views;

public partial class InwardModule : UserControl
{
    public enum ViewMode { Module, ReadonlyPreview }
    /// <summary>
    /// New modules start in full Module mode; ReadonlyPreview is set by the locator for the home
    /// screen.
    /// </summary>
    protected ViewMode _viewMode = ViewMode.Module;

    /// <summary>
    /// Module name. Defaults to the type name without the "View" suffix.
    /// </summary>
    protected virtual string ModuleName => GetType().Name.Replace("View", "");
}
