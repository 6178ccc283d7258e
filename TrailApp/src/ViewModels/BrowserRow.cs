namespace TrailApp.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Ui;
using TrailApp.Localization;
using TrailApp.Services;

/// <summary>One row in the file browser: a Trail folder or a file.</summary>
public sealed record BrowserRow(FolderEntry Entry)
{
    public string Name => this.Entry.Name;

    public bool IsFolder => this.Entry.IsFolder;

    /// <summary>Change date formatted in the active language.</summary>
    public string Changed => Formats.Date(this.Entry.Changed);
}
