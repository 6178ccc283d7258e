using System;
using System.Collections.Generic;

namespace Trail.Engine.Travel;

/// <summary>A billable item (Mu.Travel.Booking): a flight, an accommodation, a transit, a ticket,
/// or another paid travel item.</summary>
public record TravelBooking {
    /// <summary>
    /// Defaults to the empty string rather than null, so a booking built without a path still has a
    /// non-null Path.
    /// </summary>
    public string Path { get; init; } = "";
    public required string Title { get; init; }
    /// <summary>The Trip title that groups this booking (null when unfiled).</summary>
    public string? TripTitle { get; init; }
    /// <summary>The item kind (flight, accommodation, …).</summary>
    public BookingCategory Category { get; init; } = BookingCategory.Other;
    /// <summary>
    /// A new booking counts as Booked unless another status is given.
    /// </summary>
    public BookingStatus Status { get; init; } = BookingStatus.Booked;
    /// <summary>The TravelSupplier (airline/hotel) provider.</summary>
    public string? SupplierTitle { get; init; }
    /// <summary>The Place the item relates to — an origin, destination, or venue.</summary>
    public string? PlaceTitle { get; init; }
    public string? Date { get; init; }
    /// <summary>
    /// Null means no amount is recorded, which is distinct from an amount of zero.
    /// </summary>
    public decimal? Amount { get; init; }
    /// <summary>Currency code as written, eg "IDR".</summary>
    public string? Currency { get; init; }
    public string? Reference { get; init; }
    /// <summary>Who is paying.</summary>
    public string? PayerTitle { get; init; }
    /// <summary>The people the item is booked for, independent of the payer.</summary>
    public IReadOnlyList<string> ForTitles { get; init; } = Array.Empty<string>();
    public string? DocumentPath { get; init; }
    /// <summary>The Mu.Ledger transaction id once posted (null until posted).</summary>
    public Guid? Posting { get; init; }
}
