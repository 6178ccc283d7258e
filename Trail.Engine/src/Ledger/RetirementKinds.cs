namespace Trail.Engine.Ledger;

/// <summary>What a retirement line is. The income kinds come first, in the order their rows are shown.</summary>
public enum RetirementLineKind
{
    Earnings, Iv, Ahv, AhvCouple, Bvg, OtherIncome,
    ExpenseGroup, OtherExpense,
    Pillar3a, Amortisation,
    Transfer,
    PensionCapital, Pillar3aCapital, CapitalTax,
}

/// <summary>How a retirement line's amount repeats.</summary>
public enum RetirementRhythm { Monthly, Annual, Once }

/// <summary>The groups a plan's wealth is held in; credits and mortgages are debts (<see cref="RetirementPlans.IsDebt"/>).</summary>
public enum RetirementWealthGroup { ShortTerm, LongTerm, Pillar3a, PensionFund, House, Credits, Mortgages }

/// <summary>The blocks of a plan's table, in the order they are shown (<see cref="RetirementPlans.BlockOf"/>).</summary>
public enum RetirementBlock { Income, Expenses, Savings, Capital, Transfers }
