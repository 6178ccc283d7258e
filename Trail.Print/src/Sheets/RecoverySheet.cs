using System.Collections.Generic;

namespace Trail.Print.Sheets;

/// <summary>
/// Account-recovery printable: title, subtitle, the copy's name, the code,
/// and pre-formatted body lines. The same code prints once per copy.
/// </summary>
public sealed record RecoverySheet(
    string Title,
    string Subtitle,
    IReadOnlyList<string> Copies,
    string Code,
    IReadOnlyList<string> Lines);
