/*
 * Holds a set of group changes in one positional record: groups to make, renames, cardholder-group
 * pairs under Add and Take, names to remove, and a Guid-keyed name map.
 */
using System.Collections.Generic;
using System;

namespace Trail.Engine.People;

public sealed record GroupPlan(
    IReadOnlyList<PublishedGroup> Make,
    IReadOnlyList<(string From, string To)> Rename,
    IReadOnlyList<(string CardholderId, string GroupName)> Add,
    IReadOnlyList<(string CardholderId, string GroupName)> Take,
    IReadOnlyList<string> Remove,
    IReadOnlyDictionary<Guid, string> Groups);
