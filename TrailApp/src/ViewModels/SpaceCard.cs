using System;

namespace TrailApp.ViewModels;

/// <summary>A deadline, for the selector card.</summary>
public record DeadlineRow(string Title, string Kind, string Path);

/// <summary>A notable date some contact has, that falls in the day.</summary>
public record OccasionRow(Guid Contact, string Text);
