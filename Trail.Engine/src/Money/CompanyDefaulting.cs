namespace Trail.Engine.Money;

/// <summary>A record whose account and category a company's defaults
/// can fill in.</summary>
public interface ICompanyDefaultable<T>
{
    int? Account { get; }

    string? Category { get; }

    /// <summary>This record with <paramref name="account"/> and
    /// <paramref name="category"/> substituted for the ones it states.</summary>
    T WithCompanyDefaults(int? account, string? category);
}

/// <summary>Company defaults: filling a record's account and category
/// from the company's defaults, and working out the defaults to store
/// from what a record came to state.</summary>
public static class CompanyDefaulting
{
    /// <summary>Is there anything known to fill in?</summary>
    public static bool HasCompanyDefaults(CompanyDefaults defaults) =>
        defaults.Account is not null || defaults.Category is not null;

    /// <summary><paramref name="current"/> with its account and category
    /// taken from <paramref name="company"/> where the company states
    /// them, and its own kept otherwise.</summary>
    public static T InheritFromCompany<T>(T current, CompanyDefaults company)
        where T : ICompanyDefaultable<T> =>
        current.WithCompanyDefaults(
            company.Account ?? current.Account,
            company.Category ?? current.Category);

    /// <summary>The defaults <paramref name="onForm"/> gives a company,
    /// each unstated value kept from <paramref name="stored"/>, or null
    /// when they are what is stored already.</summary>
    public static CompanyDefaults? CompanyDefaultsToLearn(
        CompanyDefaults stored, CompanyDefaults onForm)
    {
        // A blank form value keeps the stored one, so the form can add or change a default but
        // never clear it.
        var account = onForm.Account ?? stored.Account;
        var category = onForm.Category ?? stored.Category;
        // Null signals there is nothing new to store.
        return account == stored.Account && category == stored.Category
            ? null
            : new CompanyDefaults(account, category);
    }
}
