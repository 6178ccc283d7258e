namespace Trail.Engine.Processes;

/// <summary>Which side of a step a link sits on: what goes in, or what comes out.</summary>
public enum LinkSide
{
    Input,
    Output,
}

/// <summary>What kind of storage a place is.</summary>
public enum PlaceKind
{
    Other,
    Nas,
    OneDrive,
    GoogleDrive,
    ICloud,
}

/// <summary>How a place was found when it was last looked for.</summary>
public enum PlaceState
{
    Ok,
    Missing,
    Timeout,
    /// <summary>Found, as a probe says Ok.</summary>
    Found = Ok,
    /// <summary>Reachable, as a probe says Ok.</summary>
    Reachable = Ok,
    /// <summary>No answer in time, as a probe says Timeout.</summary>
    Unknown = Timeout,
}

/// <summary>The two logo shapes: the wide one and the square one.</summary>
public enum LogoShape
{
    Wide,
    Square,
}

/// <summary>What is wrong with a logo picture, if anything.</summary>
public enum LogoProblem
{
    None,
    NotAnImage,
    TooLarge,
    TooWide,
    NotSquare,
    /// <summary>Not wide enough to pass as wide: the wide shape's limit, as TooWide.</summary>
    NotWide = TooWide,
}
