using System.Security.Cryptography;

namespace Syvanex.TeldaBex.Core.Services.Scep;

public static class ScepProvisioningName
{
    public const int MaxSamAccountName = 15;        // NetBIOS limit (not including trailing $)
    // Minimum number of random characters kept after the prefix.
    public const int MinRandom = 5;

    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // unambiguous, SAM-legal

    /// <summary>
    /// Build a random SAM account name from a user prefix, e.g. "PROD-LAP-" → "PROD-LAP-7K3M9P".
    /// The total length is kept within the NetBIOS limit.
    /// </summary>
    public static string Generate(string? prefix)
    {
        // The '$' machine-account marker is not part of this name; the result is the bare name.
        var pfx = Sanitise(prefix);
        const int prefixCap = 10; // keep at least MinRandom chars for entropy
        if (pfx.Length > prefixCap)
            pfx = pfx[..prefixCap];

        var random = MaxSamAccountName - pfx.Length;
        return pfx + RandomChars(random);
    }

    /// <summary>Uppercase, keep only letters/digits/hyphen. Empty prefix → "TELDABEX-".</summary>
    private static string Sanitise(string? prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            return "TELDABEX-";

        var up = prefix.Trim().ToUpperInvariant();
        var sb = new System.Text.StringBuilder(up.Length);
        foreach (var c in up)
        {
            if (char.IsAsciiLetterOrDigit(c) || c == '-')
                sb.Append(c);
        }
        var cleaned = sb.ToString();
        return cleaned.Length == 0 ? "TELDABEX-" : cleaned;
    }

    private static string RandomChars(int count)
    {
        if (count <= 0) return string.Empty;
        var bytes = RandomNumberGenerator.GetBytes(count);
        var chars = new char[count];
        for (var i = 0; i < count; i++)
            chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        return new string(chars);
    }
}
