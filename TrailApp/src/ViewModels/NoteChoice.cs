namespace TrailApp.ViewModels;

/// <summary>An existing note to pick, given by its title and its path.</summary>
public record NoteChoice(string Title, string Path);
