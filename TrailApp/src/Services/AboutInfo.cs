using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Sync;
using TrailApp.Localization;

namespace TrailApp.Services;

/// <summary>The words and number the About screen shows about the app, read once from what the build placed in the assembly and the license it accepted rather than carried in the screen itself.</summary>
public sealed partial class AboutInfo : ObservableObject
{
    /// <summary>The heading of the third-party list, with the number of components in it.</summary>
    public string ThirdPartyHeading =>
        Loc.T("about.thirdParty", ThirdPartyComponents.Count);

    /// <summary>Whether the third-party list is shown.</summary>
    [ObservableProperty]
    public partial bool IsThirdPartyShown { get; set; }

    /// <summary>Turns the toggle's current value over.</summary>
    [RelayCommand]
    private void ToggleThirdParty()
    {
        IsThirdPartyShown = !IsThirdPartyShown;
    }

    /// <summary>The version the informational attribute names, or the assembly's own version when there is none.</summary>
    public static string Version(Assembly assembly, bool withCommit = true)
    {
        // The informational version is preferred because it can carry the commit after a plus; the
        // fallback keeps three parts, such as 1.4.2.
        string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "";

        return Shown(informational, withCommit);
    }

    /// <summary>The version part of an informational version, followed by the commit shortened to seven characters when withCommit is set and a commit is recorded.</summary>
    public static string Shown(string informational, bool withCommit = true)
    {
        // Everything after the first plus is taken as the commit.
        var plus = informational.IndexOf('+');

        if (plus < 0)
            return informational;

        var version = informational[..plus];
        var commit = informational[(plus + 1)..];

        // For 1.4.2+abcdef1234, this shows 1.4.2 (abcdef1); a plus with nothing after it shows
        // just 1.4.2.
        return !withCommit || commit.Length == 0
            ? version
            : version + " (" + commit[..Math.Min(7, commit.Length)] + ")";
    }

    /// <summary>Who the licences in force name, when an evaluation or trial ends, or that there is no licence; nothing for a store build.</summary>
    private static string Licence()
    {
        // A store build shows no licence line at all.
        if (Platform.Store)
            return "";

        try
        {
            var entitlements = Licences.Current;

            // The evaluation wording applies only when every licence in force is an evaluation;
            // one full licence switches to the licensed-to wording.
            if (entitlements.InForce.Count > 0 && entitlements.InForce.All(license => license.IsEvaluation))
            {
                var ends = entitlements.EvaluationEnds;

                // With no evaluation end date, evaluation licences fall through to the licensed-to
                // wording.
                if (ends is not null)
                    return Loc.T("about.evaluation", string.Join(", ", entitlements.InForce.Select(license => license.Licensee.Display).Distinct()), Formats.Date(ends.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            if (entitlements.InForce.Count > 0)
                return Loc.T("about.licensedTo", string.Join(", ", entitlements.InForce.Select(license => license.Licensee.Display).Distinct()));

            if (entitlements.TrialEnds is { } trialEnds)
                return Loc.T("about.trial", Formats.Date(trialEnds.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

            return Loc.T("about.noLicence");
        }
        catch (Exception exception)
        {
            Problems.Log(exception);

            return Loc.T("about.noLicence");
        }
    }

    /// <summary>The app's title, for the window's own caption and a placeholder page's heading.</summary>
    public string Name { get; } = Loc.T("app.title");

    /// <summary>The version this installation is, from the assembly's information, with its shortened commit.</summary>
    public string VersionText { get; } = Loc.T("about.version", Version(typeof(AboutInfo).Assembly));

    /// <summary>What the app is, in the words the screen shows it in.</summary>
    public string Description { get; } = Loc.T("about.description");

    /// <summary>What the licences in force say, as the About screen shows it.</summary>
    public string LicenceText { get; } = Licence();

    /// <summary>The assembly's own copyright line, with (c) shown as ©.</summary>
    public string Copyright { get; } = (typeof(AboutInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "").Replace("(c)", "©", StringComparison.OrdinalIgnoreCase);

    /// <summary>The toolkits the UI is built with, read off their own assemblies rather than written here.</summary>
    public string BuiltWith { get; } = Loc.T("about.builtWith", Version(typeof(Avalonia.Application).Assembly, withCommit: false), Environment.Version.ToString(2));

    /// <summary>The third-party components this build ships.</summary>
    public IReadOnlyList<ThirdPartyItem> ThirdPartyComponents { get; } = ThirdParty.Components.Select(component => new ThirdPartyItem(component)).ToList();
}

/// <summary>Runs work inside one database transaction when the writer writes straight to the local database, so it is saved whole or not at all.</summary>
public static class AllOrNothing
{
    /// <summary>Whether the writer, or the writer a licensed one wraps, is the local one.</summary>
    public static bool Whole(IRecordWriter writer) => writer switch
    {
        LocalWriter => true,
        LicensedWriter licensed => Whole(licensed.Inner),
        _ => false,
    };

    /// <summary>Runs the work, inside a transaction committed when it completes if the writer is local.</summary>
    public static async Task<T> RunAsync<T>(TrailDb db, IRecordWriter writer, Func<Task<T>> work)
    {
        // A writer that does not write straight to the local database gets no transaction, so its
        // writes are not undone together.
        if (!Whole(writer))
            return await work();

        // If the work throws, the transaction is disposed without a commit, so nothing it wrote is
        // kept.
        await using var transaction = await db.Database.BeginTransactionAsync();

        var result = await work();
        await transaction.CommitAsync();

        return result;
    }
}
