using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace Trail.Engine.Passwords;

/// <summary>What an offered TOTP field provides: the secret and how to ask for codes. The parameters (RFC 6238's period, default 30; digits 6; SHA-1) cover otpauth:// provenance — a raw base32 value yields the defaults.</summary>
public sealed record TotpKey(byte[] Secret, int Digits, int Period, HashAlgorithmName Algorithm);

/// <summary>A current code and the seconds until it rolls over.</summary>
public sealed record TotpCode(string Code, int SecondsLeft);

/// <summary>RFC 6238 over RFC 4226, by hand: the countdown is welcome, the dependency is not. Decimal digits, no host time zone — all engine work is UTC.</summary>
public static class Totp
{
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>The secret from an offered field value: otpauth:// parameters, or a raw base32 secret (spaces and dashes tolerated). Null when the value carries no secret the engine can use.</summary>
    public static TotpKey? Parse(string? text)
    {
        var value = text?.Trim() ?? "";
        if (value.Length == 0)
        {
            return null;
        }

        var digits = 6;
        var period = 30;
        var algorithm = HashAlgorithmName.SHA1;
        var rawSecret = value;
        if (value.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Inside an otpauth URI the secret comes only from the secret parameter. With none,
            // the empty string decodes to no bytes and Parse returns null.
            rawSecret = "";
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                var name = Uri.UnescapeDataString(parts[0]).ToLowerInvariant();
                var parameter = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
                switch (name)
                {
                    case "secret": rawSecret = parameter; break;
                    // strict invariant numbers: "8abc" is not 8
                    case "digits" when int.TryParse(parameter, NumberStyles.None, CultureInfo.InvariantCulture, out var d) && d is >= 6 and <= 8: digits = d; break;
                    // Periods outside 1..300, and digit counts outside 6..8, keep their defaults
                    // rather than failing the parse.
                    case "period" when int.TryParse(parameter, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is > 0 and <= 300: period = p; break;
                    case "algorithm":
                        // An unrecognised algorithm name falls back to SHA-1 rather than rejecting
                        // the key.
                        algorithm = parameter.ToUpperInvariant() switch
                        {
                            "SHA256" => HashAlgorithmName.SHA256,
                            "SHA512" => HashAlgorithmName.SHA512,
                            _ => HashAlgorithmName.SHA1,
                        };
                        break;
                }
            }
        }

        var secret = Decode(rawSecret);
        // An empty or invalid secret yields null, so callers never get a key with no bytes.
        return secret is { Length: > 0 } ? new TotpKey(secret, digits, period, algorithm) : null;
    }

    /// <summary>The code at a moment: the RFC 4226 HOTP of the time-step count, dynamic-truncated to a fixed-width decimal.</summary>
    public static TotpCode Code(TotpKey key, long unixSeconds)
    {
        // Time-step count: at 59 seconds with a 30-second period the counter is 1; every moment in
        // [30, 60) shares that code.
        var counter = unixSeconds / key.Period;
        var bytes = BitConverter.GetBytes(counter);
        // The counter must go to the HMAC as 8 big-endian bytes, and BitConverter follows the
        // host's byte order.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }
        var mac = key.Algorithm.Name switch
        {
            "SHA256" => HMACSHA256.HashData(key.Secret, bytes),
            "SHA512" => HMACSHA512.HashData(key.Secret, bytes),
            _ => HMACSHA1.HashData(key.Secret, bytes),
        };
        // Dynamic truncation: the low nibble of the last MAC byte picks a 0..15 offset. Even at
        // 15, offset + 3 is 18, which still fits the 20-byte SHA-1 MAC.
        var offset = mac[^1] & 0x0F;
        // The top bit is masked so the 31-bit value is never negative.
        var binary = ((mac[offset] & 0x7F) << 24) | (mac[offset + 1] << 16) | (mac[offset + 2] << 8) | mac[offset + 3];
        // With 6 digits this keeps binary mod 1000000. Digits is at most 8 when parsed, so the
        // result fits an int.
        var value = (int)(binary % Math.Pow(10, key.Digits));
        // A code that starts with zero keeps its width, for example 42 becomes "000042". At 59
        // seconds with a 30-second period, 29 % 30 gives 1 second left.
        return new TotpCode(value.ToString(CultureInfo.InvariantCulture).PadLeft(key.Digits, '0'), key.Period - (int)(unixSeconds % key.Period));
    }

    private static byte[]? Decode(string text)
    {
        // Separators and '=' padding are dropped and letters uppercased, so "jbsw-y3dp" decodes
        // the same as "JBSWY3DP".
        var symbols = text
            .Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '=')
            .Select(char.ToUpperInvariant)
            .ToArray();
        var bytes = new List<byte>();
        var buffer = 0;
        var bits = 0;
        foreach (var s in symbols)
        {
            var value = Base32.IndexOf(s);
            if (value < 0)
            {
                // A single symbol outside the alphabet rejects the whole secret.
                return null;
            }
            // Each symbol adds 5 bits. A byte is emitted once 8 or more are held, and leftover
            // bits under 8 at the end are discarded.
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
                // Only the bits not yet emitted are kept, so the buffer never grows past 12 bits.
                buffer &= (1 << bits) - 1;
            }
        }
        return bytes.ToArray();
    }
}
