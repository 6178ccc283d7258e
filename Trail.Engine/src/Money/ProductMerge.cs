namespace Trail.Engine.Money;

/// <summary>
/// What merging product catalog entries did to the records that named the
/// entry being collapsed. Every record that mentions the old identity can be
/// re-pointed through it.
/// </summary>
/// <param name="Into">The surviving entry.</param>
/// <param name="Packages">The packaging names of the absorbed entry, mapped
/// to the names they carry on the surviving entry.</param>
/// <param name="Moved">The offers that arrived from another entry.</param>
/// <param name="Updated">Offers that were on the surviving entry already and
/// were changed by the merge.</param>
/// <param name="Deleted">Offers removed by the merge.</param>
public sealed record ProductMerge(
    Product Into,
    IReadOnlyDictionary<string, string> Packages,
    IReadOnlyList<ProductOffer> Moved,
    IReadOnlyList<ProductOffer> Updated,
    IReadOnlyList<Guid> Deleted)
{
    /// <summary>The identity an entry was known by before the merge,
    /// carried over to the one it collapsed into. When
    /// <paramref name="product"/> is <paramref name="from"/>, the product
    /// becomes <see cref="Into"/> and <paramref name="package"/> is renamed
    /// through <see cref="Packages"/> where it has a mapping; anything else
    /// is returned unchanged.</summary>
    public (Guid? Product, string? Package) Relink(Guid? product, string? package, Guid from)
    {
        // A null product never equals from, so it passes through unchanged. Only a matching
        // product has its package renamed. A null package, or one with no mapping, keeps its name.
        // For example, Packages {"Box"→"Crate"} turns (from, "Box") into (Into.Id, "Crate").
        return product == from
            ? (Into.Id, package is not null && Packages.TryGetValue(package, out var renamed) ? renamed : package)
            : (product, package);
    }
}
