/*
 * Holds the view data for the process overview tiles and for the links on a process step.
 * ProcessTile picks its meta line by whether there are links, and Marks always gives at least one
 * mark: 0 steps gives [1], and 3 steps gives [1, 2, 3]. LinkItem wraps a ProcessLink with its
 * storage place and target, and it works out its Icon once at construction through IconOf, so
 * every Is flag reads from that one value. Setting Reach raises change notices for IsGreyed and
 * Reason, so a greyed row and its reason line update together. For a file or folder, Where joins
 * the place name and the path segments, so "a/b.pdf" in "Docs" reads "Docs › a › b.pdf".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Processes;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

#region ProcessItem

/// <summary>One process on the overview page — a tile, like a travel.</summary>
public sealed record ProcessTile(Guid Uid, string Title, int Steps, int Links)
{
    /// <summary>"8 steps · 3 files" respectively "8 steps" when there are no links.</summary>
    public string Meta => Links != 0
        ? Loc.T("processes.tileMeta", Steps, Links)
        : Loc.T("processes.tileEmpty", Steps);

    /// <summary>The marks of the way — the rail between the steps on the tile.</summary>
    public IReadOnlyList<int> Marks => [..Enumerable.Range(1, Math.Max(1, Steps))];

    /// <summary>True for the last process — the one opened last, chosen again by default.</summary>
    public bool IsLast { get; init; }
}
#endregion

#region LinkItem

/// <summary>One file, app or site on a process step.</summary>
public sealed partial class LinkItem(ProcessLink link, StoragePlace? place, string target) : ObservableObject
{
    /// <summary>The row.</summary>
    public ProcessLink Link { get; } = link;

    /// <summary>Where it is kept.</summary>
    public StoragePlace? Place { get; } = place;

    /// <summary>What it is called.</summary>
    public string Title => Link.Title;

    /// <summary>Where it points.</summary>
    public string Target { get; } = target;

    /// <summary>What the link is to.</summary>
    public LinkIcon Icon { get; } = IconOf(link);

    /// <summary>The path inside the storage, for the caption line.</summary>
    public string Where => Link.IsApp
        ? AppModule is {} module ? ModuleNames.Of(module) : Link.Url
        : Link.IsWeb
            ? Link.Url
            : string.Join(" › ", new[] { Place?.Name ?? "?" }.Concat(Link.Path.Split('/', StringSplitOptions.RemoveEmptyEntries)));

    /// <summary>The app to go to, when the link is to one of the app's own modules.</summary>
    public Module? AppModule { get; init; }

    /// <summary>The app's own picture, when the link is to one.</summary>
    public Geometry? AppIcon { get; init; }

    /// <summary>The app's colour, when the link is to one.</summary>
    public IBrush? AppAccent { get; init; }

    /// <summary>Set out of the way on the overview.</summary>
    public bool IsHidden => Link.Hidden;

    /// <summary>See <see cref="Services.LinkReach"/> — why the row is greyed when it is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGreyed), nameof(Reason))]
    private LinkReach reach;

    /// <summary>True when the row is greyed because the link can't be opened now.</summary>
    public bool IsGreyed => Reach is >= LinkReach.NotOpenable and <= LinkReach.NoAnswer or LinkReach.NotHere;

    /// <summary>The line under the name of a greyed row, in the language the app speaks.</summary>
    public string Reason => Reach switch
    {
        LinkReach.NotOpenable => IsFolder ? Loc.T("processes.reason.folderNotOpenable") : Loc.T("processes.reason.notOpenable"),
        LinkReach.Downloading => Loc.T("processes.reason.downloading"),
        LinkReach.NotSet      => Loc.T("processes.reason.notSet", Place?.Name ?? ""),
        LinkReach.NoAnswer    => Loc.T("processes.reason.noAnswer", Place?.Name ?? ""),
        LinkReach.Missing     => Loc.T("processes.reason.missing"),
        LinkReach.NotHere     => Loc.T("processes.reason.notHere", Title),
        _ => ""
    };

    /// <summary>True for a PDF.</summary>
    public bool IsPdf    => Icon == LinkIcon.Pdf;
    /// <summary>True for a word-processor file.</summary>
    public bool IsWord   => Icon == LinkIcon.Word;
    /// <summary>True for a table.</summary>
    public bool IsExcel  => Icon == LinkIcon.Excel;
    /// <summary>True for slides.</summary>
    public bool IsSlides => Icon == LinkIcon.Slides;
    /// <summary>True for a folder.</summary>
    public bool IsFolder => Icon == LinkIcon.Folder;
    /// <summary>True for a website.</summary>
    public bool IsWeb    => Icon == LinkIcon.Web;
    /// <summary>True for any other kind of file — drawings, movies, music, measurement data, ...</summary>
    public bool IsFile   => Icon == LinkIcon.File;
    /// <summary>True for a link to one of the app's own modules.</summary>
    public bool IsApp    => Icon == LinkIcon.App;

    /// <summary>True for anything that opens outside the app — a file, however it opens, or a website.</summary>
    public bool IsOutside => !IsApp;

    /// <summary>What kind of link it is — from its target and the extension behind it.</summary>
    public static LinkIcon IconOf(ProcessLink link)
    {
        // App is checked before web, so a link that reports both counts as App.
        if (link.IsApp) return LinkIcon.App;
        if (link.IsWeb) return LinkIcon.Web;
        // Backslashes are turned into slashes first so that Windows-style paths also yield their
        // last segment: "Trips\plan.PDF" gives "plan.PDF". A path that ends in a slash gives an
        // empty last segment.
        string name = link.Path.Replace('\\', '/').Split('/')[^1];
        // The extension is lower-cased, so ".PDF" matches ".pdf". An empty extension means Folder,
        // which also covers a file named without an extension, such as "README", and a path that
        // ends in a slash. Only the last extension counts, so "a.tar.gz" gives ".gz" and falls to
        // File, as does any extension not listed.
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            "" => LinkIcon.Folder,
            ".pdf" => LinkIcon.Pdf,
            ".odt" or ".doc" or ".dot" or ".rtf" or ".docx" or ".dotx" or ".docm" or ".pages" => LinkIcon.Word,
            ".ods" or ".xls" or ".csv" or ".xlsx" or ".xlsm" or ".xlsb" or ".numbers" => LinkIcon.Excel,
            ".odp" or ".ppt" or ".key" or ".pptx" or ".pptm" => LinkIcon.Slides,
            _ => LinkIcon.File
        };
    }
}
#endregion
