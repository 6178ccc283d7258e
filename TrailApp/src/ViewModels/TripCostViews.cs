/*
 * Two immutable records pair engine cost objects with display-ready strings for views.
 */
using System;
using Trail.Engine.Travel.Costs;
using Trail.Engine.Travel;

namespace TrailApp.ViewModels;

public sealed record EstimateView(
   ItemEstimate Estimate,
   string Label,
   string Category,
   string Amount);

/// <summary>
/// Record equality compares every member, including the wrapped booking.
/// </summary>
public sealed record BookingView(TravelBooking Booking, Guid Uid, string Title, string Meta, string Amount, string Status, bool Counts);
