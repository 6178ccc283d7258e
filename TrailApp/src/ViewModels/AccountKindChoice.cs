/*
 * Wraps an account kind so pickers show a translated label, not the raw enum name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Print;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

public record AccountKindChoice(AccountKind Kind)
{
    /// <summary>
    /// Builds the lookup key from the enum member's name, prefixed with "kind.".
    /// </summary>
    public string Label => Loc.T($"kind.{Kind}");
    /// <summary>
    /// Returning Label lets controls that render items as text show the translation.
    /// </summary>
    public override string ToString() => Label;
}
