using System;
using System.Collections.Generic;

namespace Trail.Engine.Processes;

/// <summary>
/// A single step in a process: a titled moment on its ordered plane.
/// </summary>
public sealed record ProcessStep(Guid Uid, Guid Process, string Title, double Order);

/// <summary>
/// The shape a process's steps and links take: the titles of its steps, and the most inputs and
/// outputs a step may carry.
/// </summary>
public sealed record GroupTemplate(IReadOnlyList<string> Steps, int MaxInputs, int MaxOutputs);

/// <summary>
/// A link on one side of a process step. It points at a directory place, a path, or a URL.
/// </summary>
public sealed record ProcessLink(
    Guid Uid,
    Guid Step,
    LinkSide Side,
    string Title,
    Guid? Place,
    string Path,
    string Url,
    double Order,
    bool Hidden)
{
    /// <summary>
    /// True when the URL is an app-launch address.
    /// </summary>
    public bool IsApp
        => ProcessRules.IsAppAddress(Url);

    /// <summary>
    /// True when this is a weblink: a non-empty URL that is not an app-launch address.
    /// </summary>
    public bool IsWeb
        => Url.Length > 0 && !IsApp;
}

/// <summary>
/// A quick link that belongs to no process step. It points at a directory place, a path, or a URL.
/// </summary>
public sealed record QuickLink(
    Guid Uid,
    string Title,
    Guid? Place,
    string Path,
    string Url,
    double Order)
{
    /// <summary>
    /// True when the URL is an app-launch address.
    /// </summary>
    public bool IsApp
        => ProcessRules.IsAppAddress(Url);

    /// <summary>
    /// True when this quick link is a weblink: a non-empty URL that is not an app-launch address.
    /// </summary>
    public bool IsWeb
        => Url.Length > 0 && !IsApp;
}

/// <summary>
/// An item in a group, with its title, its order, the most inputs and outputs it may carry, and
/// whether it is hidden.
/// </summary>
public sealed record ProcessItem(
    Guid Uid,
    Guid Group,
    string Title,
    double Order,
    int MaxInputs,
    int MaxOutputs,
    bool Hidden);
