namespace Trail.Engine.Travel;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A travel leg's service - its carrier, then its flight numbers
/// </summary>
public sealed record LegService(
    string? Carrier,
    IReadOnlyList<string> Numbers)
{
    /// <summary>
    /// The service as written - the carrier, then the slash-joined numbers; empty for a line
    /// with neither
    /// </summary>
    public string Text => string.Join(
        ' ', new[] { Carrier, Numbers.Count == 0 ? null : string.Join(" / ", Numbers) }
        .Where(part => !string.IsNullOrEmpty(part)));
}

/// <summary>
/// A day-stamped travel leg's departure-to-arrival read: each endpoint's label, and the
/// arrival's day offset where the leg states one
/// </summary>
public sealed record LegWhen(EndpointLabel? Start, EndpointLabel? End, int? Nights = null)
{
    /// <summary>Whether the leg states its span: only then does it carry the arrival's offset.</summary>
    public bool StatesSpan => Nights is not null;
}
