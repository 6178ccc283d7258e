namespace Trail.Engine.Text;

using System.Text;

/// <summary>
/// The case folding every title comparison in the core shares. Matching is forgiving about case and about how a name is
/// composed, so the folding is deliberately coarse: `cafe` and its precomposed twin should meet.
/// </summary>
public static class CaseFold
{
    /// <summary>Lower case, trimmed and composed under Unicode normalization form C.</summary>
    public static string Fold(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Normalized before trimming and lowering, so a decomposed and a precomposed name fold
        // alike, for example "cafe" with a combining accent and its single-character form.
        return JsText.Trim(value.Normalize(NormalizationForm.FormC)).ToLowerInvariant();
    }

    /// <summary>Whether two titles name the same thing, whatever their case. An empty title matches nothing.</summary>
    public static bool TitlesMatch(string a, string b)
    {
        // Checked before folding, so two empty titles never count as a match; a title of only
        // spaces still folds to "" and matches another such.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }

        return Fold(a) == Fold(b);
    }
}
