using System;
using System.Collections.Generic;
using System.Linq;
using Trail.Engine.Travel;

namespace TrailApp.ViewModels;

/// <summary>Where a booking's documents are kept.</summary>
public static class BookingDocuments
{
    /// <summary>The booking's folder, else that of another booking of the same trip, else a
    /// Bookings folder beside the trip; the documents go in its _documents folder.</summary>
    public static string Folder(string bookingPath, Trip trip, IEnumerable<TravelBooking> bookings)
    {
        // A booking in the app area or without a path has no folder, so a sibling booking of the
        // same trip, matched by exact title, is tried next.
        var folder = Dir(bookingPath)
            ?? bookings.Where(b => string.Equals(b.TripTitle, trip.Title, StringComparison.Ordinal))
                    .Select(b => Dir(b.Path)).FirstOrDefault(d => d is not null)
            ?? (Dir(trip.Path) is { } trips ? trips.Length > 0 ? $"{trips}/Bookings" : "Bookings" : null);
        // An empty folder means the root, giving "_documents"; null means nothing matched at all.
        return folder is null ? "_documents/booking" : folder.Length > 0 ? $"{folder}/_documents" : "_documents";
    }

    /// <summary>The parent folder of a record file, or null where it has no folder (app records).</summary>
    internal static string? Dir(string? path)
    {
        // Paths under "app/" are app records and never get a folder.
        if (path is not { Length: > 0 } || path.StartsWith("app/", StringComparison.Ordinal)) return null;
        var cut = path.Replace('\\', '/').LastIndexOf('/');
        // A path with no slash, or only a leading one, yields "" for the root.
        return cut > 0 ? path[..cut].Replace('\\', '/') : "";
    }
}
