using System.Collections.Generic;
using System.Linq;

namespace Trail.Licensing;

/// <summary>
/// The features a trail license can list.
/// </summary>
public static class Features
{
    /// <summary>The household notebook.</summary>
    public const string Plan = "plan";
    /// <summary>Work household.</summary>
    public const string Para = "para";
    /// <summary>Household budget.</summary>
    public const string Finance = "finance";
    /// <summary>Grocery list.</summary>
    public const string Food = "food";
    /// <summary>Trip notes.</summary>
    public const string Trips = "trips";
    /// <summary>Ticket timers.</summary>
    public const string Tickets = "tickets";
    /// <summary>Emergency cards.</summary>
    public const string Notfall = "notfall";
    /// <summary>Active processes.</summary>
    public const string Processes = "processes";

    /// <summary>Every known feature, in ship order.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Plan, Processes, Para, Finance, Food, Trips, Tickets, Notfall,
    ];

    /// <summary>Whether <paramref name="id"/> is one of the ids above.</summary>
    public static bool IsKnown(string id) => All.Contains(id, StringComparer.Ordinal);

    /// <summary>Features that run on an evaluation license.</summary>
    public static IReadOnlyList<string> Evaluation { get; } = [Plan];

    /// <summary>Whether <paramref name="id"/> runs on an evaluation license.</summary>
    public static bool InEvaluation(string id) => Evaluation.Contains(id, StringComparer.Ordinal);
}
