/*
 * Immutable records holding step and link fields, compared by value; Hidden defaults false.
 */
using System;

namespace TrailApp.Services;

public sealed record StepDraft(Guid? Uid, string Title);

public sealed record LinkDraft(string Title, Guid? Place, string Path, string Url, bool Hidden = false);
