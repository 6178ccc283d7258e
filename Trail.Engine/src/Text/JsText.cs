namespace Trail.Engine.Text;

// JS string primitives: String.prototype.trim and trimEnd over JS's whitespace list,
// which is not .NET's — notably NBSP and the paragraph / line separators.
internal static class JsText
{
    // The characters of JS's `\s` class, written for use inside a character class.
    public const string SpaceClass =
        "\\t\\n\\v\\f\\r \\u00a0\\u1680\\u2000-\\u200a\\u2028\\u2029\\u202f\\u205f\\u3000\\ufeff";

    // `.` without the dotall flag: every character but a line terminator.
    public const string DotClass = "[^\\n\\r\\u2028\\u2029]";

    // JS `String.prototype.trim()` / `trimEnd()` strip WHITE_SPACE and LINE_TERMINATOR
    // code points; .NET's Trim() strips a different set, so these must match the
    // code point list exactly.
    public static bool IsSpace(char c) => c is
        '\t' or '\n' or '\u000b' or '\f' or '\r' or ' ' or '\u00a0' or '\u1680' or '\u2028' or '\u2029'
            or '\u202f' or '\u205f' or '\u3000' or '\ufeff'
        or >= '\u2000' and <= '\u200a';

    /// <summary>
    /// Scans by hand instead of calling string.Trim because .NET's whitespace set differs from
    /// JS's; an all-whitespace value gives an empty string.
    /// </summary>
    public static string Trim(string value) {
        var start = 0;
        var end = value.Length;
        while (start < end && IsSpace(value[start])) start++;
        while (end > start && IsSpace(value[end - 1])) end--;
        return value[start..end];
    }

    /// <summary>
    /// Same JS whitespace rule as Trim, applied to the end only.
    /// </summary>
    public static string TrimEnd(string value) {
        var end = value.Length;
        while (end > 0 && IsSpace(value[end - 1])) end--;
        return value[..end];
    }
}
