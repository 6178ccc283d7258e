using System.Collections.Generic;

namespace TrailApp.ViewModels;

/// <summary>One month of the year view, with its days.</summary>
public record YearMonth(
    string FirstDay,
    string Name,
    bool IsThisMonth,
    IReadOnlyList<YearDay> Days);
