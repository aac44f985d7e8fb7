/*
 * Infers a SanType from text by checking, in order, for a literal IP address, then "://" for a
 * URI, then "@" for mail or UPN, and falls back to a DNS name. ClassifyAll applies this to a list,
 * dropping blank values and trimming the rest.
 */
using System.Net;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Infers a <see cref="SanType"/> from a single value string — shared by Private Certificates
/// (which only have free-text values, no CSR to parse) and any other caller that builds a SAN list
/// by hand rather than lifting it off a CSR. Kept deliberately simple.
/// </summary>
public static class SanValueClassifier
{
    public static SanType Classify(string? value, IReadOnlyCollection<SanType>? allowedTypes = null)
    {
        var v = (value ?? string.Empty).Trim();
        // Null or blank input reports DnsName. ClassifyAll filters such values out before they get
        // here.
        if (v.Length == 0) return SanType.DnsName;

        if (IsIpAddress(v)) return SanType.IpAddress;
        if (v.Contains("://", StringComparison.Ordinal)) return SanType.Uri;
        if (v.Contains('@'))
        {
            // The shape alone can't tell a mail address from a user principal, so the TEMPLATE settles
            // it: a UPN-only template means a UPN; anything else (mail, both, or unknown) keeps the
            // mail default.
            var upnOnly = allowedTypes?.Contains(SanType.Upn) == true
                          && allowedTypes.Contains(SanType.Rfc822Name) == false;
            return upnOnly ? SanType.Upn : SanType.Rfc822Name;
        }
        return SanType.DnsName;
    }

    /// <summary>
    /// IPv4/IPv6. Round-trips through <see cref="IPAddress.TryParse(string?, out IPAddress?)"/> and a
    /// case-insensitive compare, so a shorthand like <c>10.1</c> (which the parser would accept as
    /// <c>10.0.0.1</c>) is NOT treated as an IP.
    /// </summary>
    public static bool IsIpAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (!IPAddress.TryParse(value, out var ip)) return false;
        return string.Equals(ip.ToString(), value.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each value is trimmed before it is stored. Classify trims as well, so the type and the
    /// stored value come from the same text.
    /// </summary>
    public static List<SubjectAlternativeName> ClassifyAll(IEnumerable<string> values, IReadOnlyCollection<SanType>? allowedTypes = null) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v))
              .Select(v => new SubjectAlternativeName { Type = Classify(v, allowedTypes), Value = v.Trim() })
              .ToList();
}
