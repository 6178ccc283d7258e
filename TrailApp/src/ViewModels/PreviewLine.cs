using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Plan;

namespace TrailApp.ViewModels;

using TrailApp.Localization;

/// <summary>One two-sided posting before it is put away.</summary>
public record PreviewLine(string Label, string Before, string After);
