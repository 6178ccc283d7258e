using System;

namespace Trail.Engine.Passwords;

/// <summary>
/// Safe name resolution for the credential family: an item answers for a
/// host, never for a full URL. An item whose <c>url</c> is
/// "https://github.com/session/new?tab=passwords" must be offerable on
/// "https://github.com/apple/swift-docc" — autofill matches by host, the full
/// URL stays with the item as its provenance.
///
/// This is the address-side twin of <see cref="RecordValidity"/>: that
/// module validates one address (http/https only, no userinfo), this one
/// reduces an address to the host an item answers for.
/// </summary>
public static class SafeAddress
{
    /// <summary>The host an item's answers apply to, for a URL or a bare host (the macOS <c>item.url</c> needs only host matching). An address with no readable host answers for none.</summary>
    public static string Host(string url)
    {
        var text = url.Trim();
        if (text.Length == 0)
        {
            return "";
        }
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
        {
            return "";
        }
        // Lowercased and with any trailing root dot dropped, so "GitHub.com." and "github.com"
        // answer for the same host.
        var host = uri.Host.ToLowerInvariant().TrimEnd('.');
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }
}
