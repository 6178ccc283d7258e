using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Ledger;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// A bank's statement format, as the user sees it. Chosen before a CSV is
/// parsed, not after: a column missing should read as "wrong format", not
/// as a hundred unclassified rows.
/// </summary>
public record ProfileChoice(StatementProfile Profile)
{
    /// <summary>
    /// Only the exact id "card-account" gets the card label; every other profile, including an
    /// unknown id, is labelled as a bank account.
    /// </summary>
    public string Label => Profile.Id == "card-account"
        ? Loc.T("profile.card") : Loc.T("profile.bank");
}

public partial class ImportRowViewModel : ObservableObject
{
    public ImportRowViewModel(ImportProposal proposal, string date, string amount,
                              string status, string detail,
                              IReadOnlyList<AccountChoice> choices)
    {
        Choices = choices;
        Proposal = proposal;
        Date = date;
        // Only the row text is passed through PlainLinks; date, amount, status and detail are
        // shown exactly as the caller formatted them.
        Text = Formats.PlainLinks(proposal.Row.Text);
        Amount = amount;
        Status = status;
        Detail = detail;
    }

    public IReadOnlyList<AccountChoice> Choices { get; }
    public ImportProposal Proposal { get; }
    public string Date { get; }
    public string Text { get; }
    public string Amount { get; }
    /// <summary>
    /// Follows the raw row amount, not the formatted string, so a zero amount is never negative.
    /// </summary>
    public bool IsNegative => Proposal.Row.Amount < 0;
    public string Status { get; }
    public string Detail { get; }
    public bool NeedsAccount => Proposal.Status == ProposalStatus.NeedsCounterpart;
    /// A transfer whose amounts do not match — one leg recorded is a
    /// different fact from the statement (audit 2026-08-07).
    public bool NeedsSplit => Proposal.Status == ProposalStatus.NeedsSplit;
    /// <summary>
    /// Each of the three skip reasons counts, so a skipped row is never ready or waiting for an
    /// account.
    /// </summary>
    public bool IsSkipped => Proposal.Status is ProposalStatus.SkippedDuplicate
        or ProposalStatus.SkippedSettlementPair
        or ProposalStatus.SkippedAlreadyRecorded;
    public bool IsReady => Proposal.Status == ProposalStatus.Importable;

    /// <summary>
    /// Starts empty; the row only needs a value when NeedsAccount is true.
    /// </summary>
    [ObservableProperty] public partial AccountChoice? Account { get; set; }
    [ObservableProperty] public partial bool Remember { get; set; }
}
