namespace Trail.Engine.People;

/// <summary>How an incoming card meets the contacts already held.</summary>
public enum ImportStatus
{
    /// <summary>No one like it is held: a new contact.</summary>
    New,
    /// <summary>One held contact is them.</summary>
    Found,
    /// <summary>Someone may be them, but it is not sure who.</summary>
    Unsure,
    /// <summary>A repeat of a card before it, with no one found: nothing comes of it.</summary>
    Skipped,
    Matched = Found,
    Unchanged = Skipped,
}

/// <summary>Why a card's match is unsure.</summary>
public enum ImportDoubt
{
    None,
    /// <summary>Its email or phone reaches several contacts.</summary>
    SharedReach,
    /// <summary>Several contacts have its name.</summary>
    SomeoneThisName,
    /// <summary>The one of its name has other email or phone than the card.</summary>
    Details,
    SharedField = SharedReach,
    SameName = SomeoneThisName,
    OtherReach = Details,
}
