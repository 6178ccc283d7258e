using Trail.Engine.Ledger;

namespace TrailApp.ViewModels;

/// <summary>
/// One account shown in the budget scope pickers, plus the text it displays as.
/// </summary>
/// <param name="Account">The real account, committed when chosen.</param>
public record AccountChoice(Account Account)
{
    /// <summary>The picker line: the number, then the title.</summary>
    public string Label => $"{Account.Number} {Titles.Of(Account)}";

    /// <summary>The label is already the whole story - the number and the title.</summary>
    public override string ToString() => Label;
}

/// <summary>Presentation of an account's title.</summary>
internal static class Titles
{
    /// <summary>
    /// The title of an account. Whenever the stored title opens with the account number
    /// followed by a space, that number is dropped so it doesn't show twice. The number is
    /// formatted with the invariant culture for the comparison.
    /// </summary>
    public static string Of(Account account)
    {
        // The invariant format keeps the digits free of culture-specific characters, so the prefix
        // test matches the stored title the same way on any machine.
        string number = account.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The ordinal test needs the trailing space, so a title that is only the number, or runs
        // on without a gap, is returned whole.
        return account.Title.StartsWith(number + " ", System.StringComparison.Ordinal)
            ? account.Title[(number.Length + 1)..]
            : account.Title;
    }
}
