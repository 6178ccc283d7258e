using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Engine.Para;
using Trail.Engine.Travel;

namespace Trail.Data;

/// <summary>One travel booking as stored in the per-trip Travel JSON, with where that file lives.</summary>
public sealed record PaidBooking(TravelBooking Booking, string TripPath);

/// <summary>
/// A record exactly as on disk: the record id the app reads it back by, the vault path with the format
/// already applied, and the typed payload. The caller decides whether the payload means anything yet.
/// </summary>
public sealed record Stored<T>(Guid Uid, string Path, T Record);

/// <summary>
/// An account's budget (timeless, one per account) with where it lives and the line uid the app gave
/// each time line. The ids are what let the app match the lines to the ledger entries it already paid.
/// </summary>
public sealed record StoredBudget(Guid Uid, string Path, AccountBudget Budget, IReadOnlyList<Guid> LineIds);

/// <summary>An account's travel board; its rows hold the record ids the app gave each booking.</summary>
public sealed record StoredTravel(TravelBoard Board, IReadOnlyDictionary<string, Guid> Ids,
                                  IReadOnlyDictionary<(string TripPath, string List), IReadOnlyList<Guid>> Lines)
{
    /// <summary>The uid the line holds in a trip's list, or null for a line without one or no line there.</summary>
    public Guid? LineId(string tripPath, string list, int index) =>
        Lines.TryGetValue((tripPath, list), out var ids) && index >= 0 && index < ids.Count ? ids[index] : null;
}

/// <summary>An account's PARA board; <see cref="Ids"/> holds the record id the app gave each item.</summary>
public sealed record StoredPara(ParaBoard Board, IReadOnlyDictionary<string, Guid> Ids);

/// <summary>
/// One counterparty for the money records' `from` field: its title and how the app describes it (`billerKind`),
/// with the company's billing defaults echoed onto every record so it is honest by itself.
/// </summary>
public sealed record Counterparty(string Title, string Kind, CompanyDefaults Defaults, decimal? OrderDiscount = null);
