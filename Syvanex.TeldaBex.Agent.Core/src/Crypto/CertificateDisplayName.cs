/*
 * Formats a certificate's display label from a common name and an expiry date. One overload takes
 * the raw values, and the other reads them from a .NET certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Agent.Core.Crypto;

/// <summary>
/// Builds the friendly name shown for an installed certificate. Format:
/// <c>{commonName} (expires YYYY-MM-DD)</c>, e.g.
/// <c>machine.example.org (expires 2027-05-19)</c>.
///
/// Used by <see cref="BouncyCastlePfxBuilder"/> as the PKCS#12 alias, which
/// BouncyCastle writes as the bag's friendlyName attribute.
/// </summary>
public static class CertificateDisplayName
{
    public const string Fallback = "teldabex-agent";

    /// <summary>
    /// Build a label from a parsed (CN, expiry) pair. CN falls back to
    /// <see cref="Fallback"/> when missing — never the empty string.
    /// </summary>
    public static string For(string? commonName, DateTime notAfterUtc)
    {
        // Trimming turns "  host " into "host", and null, empty or whitespace-only names all
        // become Fallback.
        var cn = string.IsNullOrWhiteSpace(commonName) ? Fallback : commonName.Trim();
        // The format ignores DateTime.Kind, so the calendar date printed is whatever the passed
        // value holds, with no time-zone conversion here.
        return $"{cn} (expires {notAfterUtc:yyyy-MM-dd})";
    }

    /// <summary>
    /// Convenience overload for callers that already have a parsed cert.
    /// <see cref="X509Certificate2.NotAfter"/> is in local time; we
    /// normalise to UTC before formatting so the same instant always
    /// produces the same date regardless of where the agent ran.
    /// </summary>
    public static string For(X509Certificate2 cert)
    {
        ArgumentNullException.ThrowIfNull(cert);
        // SimpleName can fall back to other subject fields when there is no CN, so this overload
        // may label a certificate differently from a CN-only parse of the same subject.
        return For(
            cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            cert.NotAfter.ToUniversalTime());
    }
}
