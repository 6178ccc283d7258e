/*
 * Three row view models for the retirement plan editor pair user-editable text with fixed engine
 * values. Wealth rows hold a bucket with its opening and yearly-return text. Mortgage rows carry
 * an id and pass themselves to a removal callback supplied by their owner. Balance-map rows let
 * each balance group choose a target wealth bucket, or skip, from one shared static list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Ledger;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// One editable wealth-bucket row. Opening and yearly-return text live here in UI-facing
/// shapes; the underlying <see cref="RetirementWealthGroup"/> is what the engine consumes.
/// </summary>
public sealed partial class WealthGroupRow : ObservableObject
{
    public WealthGroupRow(RetirementWealthGroup group, string opening, string yearly)
    {
        Group = group;
        Label = RetirementViewModel.WealthLabel(group);
        ShowsReturn = true;
        openingText = opening;
        returnText = yearly;
    }

    public RetirementWealthGroup Group { get; }
    public string Label { get; }
    public bool ShowsReturn { get; }
    [ObservableProperty] private string openingText;
    [ObservableProperty] private string returnText;
}

public sealed partial class MortgageRow : ObservableObject
{
    private readonly Action<MortgageRow> remove;

    public MortgageRow(Guid id, string name, string opening, string rate, Action<MortgageRow> remove)
    {
        this.remove = remove;
        Id = id;
        this.name = name;
        openingText = opening;
        rateText = rate;
    }

    public Guid Id { get; }
    [ObservableProperty] private string name;
    [ObservableProperty] private string openingText;
    [ObservableProperty] private string rateText;

    /// <summary>
    /// The generated RemoveCommand hands this row to the owner's callback, so taking it out of any
    /// collection is the owner's job.
    /// </summary>
    [RelayCommand]
    private void Remove() => remove(this);
}

public sealed partial class BalanceMapRow : ObservableObject
{
    /// <summary>
    /// The skip entry with a null value comes first, then one choice per enum value in the order
    /// Enum.GetValues returns.
    /// </summary>
    public static IReadOnlyList<Choice<RetirementWealthGroup?>> Targets { get; } =
    [
        new(null, Loc.T("retirement.balanceSkip")),
        .. Enum.GetValues<RetirementWealthGroup>()
            .Select(g => new Choice<RetirementWealthGroup?>(g, RetirementViewModel.WealthLabel(g))),
    ];

    public BalanceMapRow(RetirementBalanceGroup group, RetirementWealthGroup? into)
    {
        Source = group;
        Label = RetirementViewModel.GroupLabel(group.Group);
        // N0 adds group separators and drops decimals in the localization culture, so 1234567.8
        // shows as 1,234,568 under an English culture.
        AmountText = group.Amount.ToString("N0", Loc.Culture);
        // First throws if nothing matches, which can happen only for an undefined enum value.
        Into = Targets.First(t => t.Value == into);
    }

    public RetirementBalanceGroup Source { get; }
    public string Label { get; }
    public string AmountText { get; }
    [ObservableProperty] private Choice<RetirementWealthGroup?> into;
}
