namespace Trail.Engine.Money;

/// <summary>
/// The approved vocabularies of the expense-tracking ingredients, stored as lowercase
/// ids. Writes are checked against these lists.
/// </summary>
public static class ExpenseVocabulary
{
    /// <summary>The ordering-lifecycle states a purchase's `status` field may hold, lowercase.</summary>
    public static readonly IReadOnlyList<string> PurchaseStatuses =
        ["ordered", "delivered", "returned", "cancelled"];

    /// <summary>The payment states a commitment's `status` field may hold, lowercase.</summary>
    public static readonly IReadOnlyList<string> BillStatuses =
        ["open", "due", "overdue", "paid", "cancelled"];

    /// <summary>The money directions recognized as stored `direction` values, lowercase.</summary>
    public static readonly IReadOnlyList<string> BillDirections =
        ["incoming", "outgoing"];

    /// <summary>The repetition pacings a recurring charge's `cadence` field may hold, lowercase.</summary>
    public static readonly IReadOnlyList<string> RecurringCadences =
        ["weekly", "monthly", "quarterly", "semiannual", "annual", "once"];

    /// <summary>The lifecycle states a recurring charge's `status` field may hold, lowercase.</summary>
    public static readonly IReadOnlyList<string> RecurringStatuses =
        ["active", "paused", "ended"];

    /// <summary>The default expense category ids, lowercase.</summary>
    public static readonly IReadOnlyList<string> DefaultExpenseCategories =
        [
            "housing", "utilities", "insurance", "health", "transport", "food",
            "household", "leisure", "education", "tax", "fees", "savings", "gifts", "other",
        ];

    /// <summary>Whether <paramref name="value"/> is a recognized purchase status.</summary>
    public static bool IsPurchaseStatus(object? value) => IsOneOf(value, PurchaseStatuses);

    /// <summary>Whether <paramref name="value"/> is a recognized bill status.</summary>
    public static bool IsBillStatus(object? value) => IsOneOf(value, BillStatuses);

    /// <summary>Whether <paramref name="value"/> is a recognized recurring cadence.</summary>
    public static bool IsRecurringCadence(object? value) => IsOneOf(value, RecurringCadences);

    /// <summary>Whether <paramref name="value"/> is a recognized recurring status.</summary>
    public static bool IsRecurringStatus(object? value) => IsOneOf(value, RecurringStatuses);

    /// <summary>The lowercase identifier the storage holds for a purchase status.</summary>
    public static string Id(PurchaseStatus value) => PurchaseStatuses[(int)value];

    /// <summary>The lowercase identifier the storage holds for a bill status.</summary>
    public static string Id(BillStatus value) => BillStatuses[(int)value];

    /// <summary>The lowercase identifier the storage holds for a bill direction.</summary>
    public static string Id(BillDirection value) => BillDirections[(int)value];

    /// <summary>The lowercase identifier the storage holds for a recurring cadence.</summary>
    public static string Id(RecurringCadence value) => RecurringCadences[(int)value];

    /// <summary>The lowercase identifier the storage holds for a recurring status.</summary>
    public static string Id(RecurringStatus value) => RecurringStatuses[(int)value];

    /// <summary>The lowercase identifier the outside world sees for a purchase status.</summary>
    public static string Id(PurchaseShownStatus value) => value switch
    {
        PurchaseShownStatus.Ordered => "ordered",
        PurchaseShownStatus.Partial => "partial",
        PurchaseShownStatus.Delivered => "delivered",
        PurchaseShownStatus.Returned => "returned",
        _ => "cancelled",
    };

    /// <summary>
    /// Membership is an exact ordinal match once the outer whitespace is trimmed, so " paid "
    /// passes while "Paid" fails because case is never folded. A null value, or any value that is
    /// not a string such as a number or an enum, always yields false. The Id overloads index these
    /// lists by the enum's integer value, so each list has to stay in the same order as its enum;
    /// inserting or reordering an entry in only one of them would silently map a status to the
    /// wrong stored id.
    /// </summary>
    private static bool IsOneOf(object? value, IReadOnlyList<string> vocabulary) =>
        value is string s && vocabulary.Contains(s.Trim(), StringComparer.Ordinal);
}

/// <summary>The commitment direction.</summary>
public enum BillDirection { Incoming, Outgoing }
