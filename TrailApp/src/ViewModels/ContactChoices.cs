using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Data;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>A one-dropdown filter, over any kind - the Value is <see langword="null"/> for "(any)".</summary>
public record FilterChoice<T>(T? Value, string Label)
{
    /// <summary>
    /// The dropdown shows the label, whether or not Value is null.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One labelled front-door field for a Ui sheet - "Email: a@b.ch".</summary>
public record ContactField(string Label, string Value);

public record CompanyChoice(Guid Uid, string Title)
{
    /// <summary>
    /// The picker shows the title, while the Uid stays the key.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>A Contact list with an on/off box - for a Contact's Lists.</summary>
public partial class ListToggle : ObservableObject
{
    public ListToggle(ContactList list, bool isOn)
    {
        List = list;
        // The box starts out showing the list's current membership.
        IsOn = isOn;
    }

    public ContactList List { get; }
    public string Title => List.Title;

    [ObservableProperty] private bool isOn;
}
