namespace Trail.Engine.Business;

/// <summary>
/// A defect is found and fixed on a release, and a release may carry its module — «CCH_5.0.6».
/// Module is new to the truth.
/// </summary>
public static class DefectModules
{
    /// <summary>«CCH_5.0.6» → module CCH, release 5.0.6 — the first underscore is the divider. A
    /// release with no underscore before its end names no module.</summary>
    public static (string? Module, string Release) Split(string release)
    {
        var text = release.Trim();
        // Only the first underscore divides: «CCH_5.0_6» gives module CCH, release «5.0_6».
        var at = text.IndexOf('_');
        // An underscore at the start or end names no module: «_5.0» and «CCH_» both come back
        // whole as the release.
        return at > 0 && at < text.Length - 1
            ? (text[..at].Trim(), text[(at + 1)..].Trim())
            : (null, text);
    }

    /// <summary>
    /// The <c>found</c>/<c>target</c> cells read down to their module — the first module either
    /// cell names. A stamp with no module or the same module is written as its release; a stamp of
    /// another module keeps its whole text. An empty cell reads as none.
    /// </summary>
    public static (string? Module, string? Detected, string? Target) Separate(string? found, string? target)
    {
        // Raw keeps the trimmed entry so a stamp of another module can be written out unchanged.
        static List<(string? Module, string Release, string Raw)> Stamps(string? field) =>
            (field ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(r => { var (m, v) = Split(r); return (m, v, r); }).ToList();
        var foundStamps = Stamps(found);
        var targetStamps = Stamps(target);

        // Found is searched before target, so a module named only in target still wins when found
        // names none.
        var module = foundStamps.Concat(targetStamps).Select(r => r.Module).FirstOrDefault(m => m is not null);
        // «CCH_5.0.6, ABC_1.2» with module CCH renders «5.0.6, ABC_1.2»; the module match is
        // case-blind.
        string? Render(List<(string? Module, string Release, string Raw)> releases) =>
            releases.Count == 0 ? null : string.Join(", ", releases
                .Select(r => r.Module is null || string.Equals(r.Module, module, StringComparison.OrdinalIgnoreCase) ? r.Release : r.Raw));

        // An absent or all-blank cell renders null, not an empty string.
        return (module, Render(foundStamps), Render(targetStamps));
    }

    /// <summary>A <see cref="Defect"/> refined to its module: its <c>module</c> taken from its
    /// releases, its <c>found</c>/<c>target</c> read down to their releases.</summary>
    public static Defect Separated(Defect defect)
    {
        var (module, detected, target) = Separate(defect.Detected, defect.Target);
        // Module is overwritten even when the defect already carried one; a defect whose releases
        // name none gets null.
        return defect with { Module = module, Detected = detected, Target = target };
    }
}
