using System.Collections.Generic;

namespace Trail.Engine.Money;

/// <summary>
/// A trackable product — the unit of the market ledger. It is a section of a
/// publication (a "retseptar"), resolved once: nothing afterwards depends on the
/// source vocabulary. <see cref="Group"/> is the substance a wholesaler lists it
/// under ("KONTSENTRAAT SEEMIKUTELE") — granular because so are the offers; a
/// <see cref="Category"/> ("Kontsentraadid") rolls groups into a family, and a
/// historical <see cref="AreaTitle"/> ("Vaktsiinid") nests its category; for a
/// product the first source carries no label for, the three coincide.
/// <para>
/// The group is deliberately not reconciled: one shopping trip is rarely complete,
/// so "the Emadelt-folio product" is the union of every wholesaler's pages over
/// some period.
/// </para>
/// </summary>
public sealed record Product
{
    /// <summary>ProtocolItem.ArticleProductId.</summary>
    public System.Guid Id { get; init; }

    /// <summary>ProtocolItem.NameShort; falls back to the section title.</summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Empty unless the source labels the product; for an unlabelled product it equals Category and
    /// AreaTitle.
    /// </summary>
    public string Group { get; init; } = "";

    public string Category { get; init; } = "";

    /// <summary>
    /// The oldest of the three levels: it nests Category, which rolls up Group.
    /// </summary>
    public string AreaTitle { get; init; } = "";

    /// <summary>
    /// Defaults to an empty list, so a product without packages enumerates nothing instead of being
    /// null.
    /// </summary>
    public IReadOnlyList<ProductPackage> Packages { get; init; } = [];

    public string Note { get; init; } = "";

    /// <summary>
    /// Retired products still keep their Id, so existing offers and picks can still resolve them.
    /// </summary>
    public bool Retired { get; init; }
}
