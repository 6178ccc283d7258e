namespace Trail.Engine.Processes;

// Apps and folders named once, path-free. Storage remembers paths, but a path is a local
// detail; an app is found by its uri scheme and a folder by its path.
public sealed record StoragePlace(Guid Uid, string Name, PlaceKind Kind, string Folder);
