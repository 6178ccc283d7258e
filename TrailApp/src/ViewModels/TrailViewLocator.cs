/*
 * Resolves a view for any ViewModelBase. Home models get a plain HomeView, and no data context is
 * set on it here. Other models map to the type named by swapping "ViewModel" for "View" in their
 * full name. That type is looked up in the model's assembly once and then cached, and a missing
 * type falls back to a PlaceholderView.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TrailApp.Views;

namespace TrailApp.ViewModels;

/// <summary>
/// Locator that mirrors <see cref="ViewLocator"/>: resolves
/// <see cref="HomeViewModel"/> → <see cref="HomeView"/>, other ViewModels to
/// their matching View, and anything without a View → <see cref="PlaceholderView"/>.
/// </summary>
public class TrailViewLocator : IDataTemplate
{
    private readonly Dictionary<string, Type> _viewCache = new();

    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        if (param is HomeViewModel)
            return new HomeView();

        var name = param.GetType().FullName!.Replace("ViewModel", "View");
        if (_viewCache.TryGetValue(name, out var cachedType))
        {
            if (Activator.CreateInstance(cachedType) is InwardModule view)
            {
                view.DataContext = param;
                return view;
            }
            // A cached type that is not an InwardModule returns null here, while its first lookup
            // below falls through to the placeholder instead.
            return null;
        }

        var type = param.GetType().Assembly.GetType(name);
        if (type is not null)
        {
            _viewCache[name] = type;
            if (Activator.CreateInstance(type) is InwardModule view)
            {
                view.DataContext = param;
                return view;
            }
        }
        return new PlaceholderView { DataContext = param };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
