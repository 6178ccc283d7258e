namespace Trail.Engine.Processes;

/// <summary>A storage place a processes workbook names: its name, the kind it gives (if any) and its folder.</summary>
public sealed record BookPlace(string Name, PlaceKind? Kind, string Folder);

/// <summary>A group of the workbook, with its template, its note and its processes in order.</summary>
public sealed record BookGroup(string Title, GroupTemplate? Template, string Notes, IReadOnlyList<BookProcess> Processes);

/// <summary>A process of the workbook: its step titles in order and its links, each on a step by index.</summary>
public sealed record BookProcess(
    string Title, int MaxInputs, int MaxOutputs, bool Hidden, string Notes,
    IReadOnlyList<string> Steps, IReadOnlyList<BookLink> Links);

/// <summary>A link on one side of a process's step (<see cref="Step"/> counts the steps from 0).</summary>
public sealed record BookLink(int Step, LinkSide Side, string Title, BookTarget Target, bool Hidden);

/// <summary>A quick link of the workbook.</summary>
public sealed record BookQuickLink(string Title, BookTarget Target);

/// <summary>
/// Where a link of the workbook points: a web address, or a path in a named place, or a path that
/// names no place.
/// </summary>
public sealed record BookTarget(string Place, string Path, string Url)
{
    public bool IsWeb => Url.Length > 0;
    public bool IsPlaced => !IsWeb && Place.Length > 0;
    public bool IsUnplaced => !IsWeb && Place.Length == 0 && Path.Length > 0;
}

/// <summary>The sheets of a processes workbook.</summary>
public enum BookSheet
{
    Places,
    Groups,
    Processes,
    Links,
    QuickLinks,
}

/// <summary>Why a row of the workbook was not taken.</summary>
public enum BookTrouble
{
    NoTitle,
    NoGroup,
    NoProcess,
    NoStep,
    NoTarget,
    Twice,
}

/// <summary>A row the workbook reader left out, and why.</summary>
public sealed record BookSkip(BookSheet Sheet, int Row, BookTrouble Trouble);
