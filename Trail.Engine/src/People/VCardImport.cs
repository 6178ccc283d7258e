using System.Security.Cryptography;

namespace Trail.Engine.People;

/// <summary>
/// Fusion d'une carte entrante avec un contact connu <b>sans rien écraser</b> : les champs vides se
/// remplissent, ce qui ne se compose pas (une deuxième adresse, un identifiant de messagerie qui
/// change) est <see cref="Conflicts"/> — l'apporteur tranche, l'import ne décide jamais à sa place.
/// Les coordonnées propres à l'évènement ne sont jamais prises ici (<see cref="VCard.RoleSpecific"/>).
/// </summary>
public sealed record ImportMerge(
    IReadOnlyDictionary<string, string> Fills,
    IReadOnlyList<ContactDetail> Added,
    IReadOnlyList<ImportConflict> Conflicts,
    bool Photo = false)
{
    /// <summary>
    /// A pending photo or an unresolved conflict counts as a change too, so a card whose only
    /// outcome is a clash still reaches the contributor rather than being skipped as already known.
    /// </summary>
    public bool ChangesAnything => Fills.Count > 0 || Added.Count > 0 || Conflicts.Count > 0 || Photo;
}

/// <summary>Une carte du lot, dans l'ordre du fichier — et son sort prévu.</summary>
public sealed record ImportCard(int Index, VCardEntry Card, ImportStatus Status, Contact? Match,
    ImportMerge? Merge, ImportDoubt Doubt = ImportDoubt.None);
