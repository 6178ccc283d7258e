using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Trail.Engine.Ledger;

/// Putting a bank number into a form two renderings of it can be compared in. A bank account on a
/// bill comes out differently every time.
public static partial class BankNumbers
{
    [GeneratedRegex(@"[\s-]")]
    private static partial Regex SpacesAndDashes();

    /// The shape of an IBAN: two letters, two digits, then at least four letters or digits.
    [GeneratedRegex(@"^[A-Za-z]{2}[0-9]{2}[A-Za-z0-9]{4,}$")]
    private static partial Regex IbanShape();

    [GeneratedRegex(@"[^0-9]")]
    private static partial Regex NotADigit();

    /// Uppercase and without the spaces and dashes, or null, so an IBAN can be compared between two
    /// renderings of it.
    public static string? NormalizeIban(string? value)
    {
        // Null, empty and blank input all come out as null, so a missing number never equals
        // another.
        var clean = SpacesAndDashes().Replace(value ?? "", "").ToUpperInvariant();
        return clean == "" ? null : clean;
    }

    /// Whether it has the shape of an IBAN — two letters, two digits, then the national number.
    public static bool LooksLikeIban(string? value)
        => IbanShape().IsMatch(SpacesAndDashes().Replace(value ?? "", ""));

    /// The digits of a national number, so a bank account the two renderings of it disagree over the
    /// spaces and dashes of can be compared.
    public static string? NormalizeBankAccount(string? value)
    {
        // Letters are dropped too, so "NL12 3456" gives "123456".
        var digits = NotADigit().Replace(value ?? "", "");
        return digits == "" ? null : digits;
    }

    /// The account a printed bank number is for. An exact IBAN or bank account match is tried
    /// first. Failing that, the digits are matched against the end of each account's IBAN, but
    /// only when they are long enough for that end to mean anything, and only when that settles on
    /// one account.
    public static Account? AccountForBankNumber(IEnumerable<Account> accounts, string? printed)
    {
        // The accounts are walked twice, so a one-shot sequence is copied into a list first.
        var accountList = accounts as IReadOnlyList<Account> ?? [.. accounts];
        var iban = NormalizeIban(printed);
        var digits = NormalizeBankAccount(printed);
        if (iban == null && digits == null) return null;

        foreach (var account in accountList)
        {
            // An account with no IBAN or bank account never matches, even against an empty
            // rendering.
            if (iban != null && !string.IsNullOrEmpty(account.Iban) && account.Iban == iban) return account;
            if (digits != null && !string.IsNullOrEmpty(account.BankAccount) && account.BankAccount == digits) return account;
        }

        // Fewer than eight digits would end too many IBANs to point at one account, so the tail
        // match is not tried.
        if (digits == null || digits.Length < ShortestTail) return null;

        var matches = accountList
            .Where(account => !string.IsNullOrEmpty(account.Iban)
                && (NormalizeBankAccount(account.Iban)?.EndsWith(digits, StringComparison.Ordinal) ?? false))
            .ToList();
        // Two or more accounts ending in the same digits settle on none, not the first of them.
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Eight digits is the shortest tail the IBAN match will rest on.
    /// </summary>
    private const int ShortestTail = 8;
}
