namespace Trail.Engine.Notfall;

/// <summary>
/// One entry of a notfall document, as the page shows it.
/// </summary>
/// <param name="Uid">What identifies it for good.</param>
/// <param name="Area">The area it is in.</param>
/// <param name="Order">Where it sits among the other entries of the same area.</param>
/// <param name="Title">What it is called.</param>
/// <param name="Text">Its text.</param>
/// <param name="Phone">Its telephone number, blank for none.</param>
/// <param name="Email">Its e-mail address, blank for none.</param>
/// <param name="Location">Where it is.</param>
/// <param name="DocumentPaths">The paths of the documents that belong to it.</param>
public sealed record NotfallEntry(
    Guid Uid,
    string Area,
    int Order,
    string Title,
    string Text,
    string Phone,
    string Email,
    string Location,
    IReadOnlyList<string> DocumentPaths);
