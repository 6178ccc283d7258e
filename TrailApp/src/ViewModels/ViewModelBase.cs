using CommunityToolkit.Mvvm.ComponentModel;

namespace TrailApp.ViewModels;

/// <summary>Base for view models that raise property-change notifications.</summary>
public abstract class ViewModelBase : ObservableObject;
