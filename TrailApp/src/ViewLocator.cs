/*
 * Builds the view for any ViewModelBase that this data template receives. Home models get a
 * HomePage in read-only preview mode. Other models get the type named by swapping "ViewModel" for
 * "View" in their full name, cached per name, and a PlaceholderView when no such type exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System;
using System.Collections.Generic;
using TrailApp.ViewModels;
using TrailApp.Views;
using TrailApp.Views.Pages;

namespace TrailApp;

public class ViewLocator : IDataTemplate
{
    private readonly Dictionary<string, Type> _viewCache = new();

    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        if (param is HomeViewModel)
        {
            return new HomePage
            {
                DataContext = param,
                ViewMode    = InwardModule.ViewMode.ReadonlyPreview,
            };
        }

        // Every occurrence is replaced, so TrailApp.ViewModels.FooViewModel becomes
        // TrailApp.Views.FooView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View");
        if (_viewCache.TryGetValue(name, out var cachedType))
        {
            if (Activator.CreateInstance(cachedType) is InwardModule view)
            {
                view.DataContext = param;
                return view;
            }
            // On a cache hit, a type that is not an InwardModule gives null, whereas the first
            // lookup of that type falls through to the placeholder.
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
