/*
 * Builds a storage name for a certificate by filling a template with its expiry date and a base
 * name, then reducing the result to letters, digits, '.', '_' and '-'. Generate substitutes every
 * NotAfter token first, then inserts the sanitized alias or normalised Common Name. It shortens
 * only the base name until the whole name fits the length limit.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Resolves a certificate identifier template against a cert's own expiry and sanitizes the
/// result into something safe to use as a filesystem object name.
///
/// Tokens:
///   - <c>{NotAfter:yyyyMMdd}</c> — any <see cref="DateTime.ToString(string)"/> format string.
///   - <c>{basename}</c> — the cert's alias, or else its Common Name normalized by
///                        <see cref="NormalizeSan"/>.
/// </summary>
public static partial class CertificateIdentifierTemplate
{
    /// <summary>Filesystem-hostile characters that must not survive into a store key.</summary>
    [GeneratedRegex(@"[^A-Za-z0-9._-]+")]
    private static partial Regex InvalidChars();

    /// <summary>
    /// The format is captured up to the first '}', so a format string cannot itself contain '}'.
    /// </summary>
    [GeneratedRegex(@"\{NotAfter:([^}]+)\}")]
    private static partial Regex NotAfterToken();

    /// <summary>
    /// Builds the store identifier for a cert.
    ///
    /// <paramref name="notAfter"/> is rendered in UTC so the same certificate produces the same
    /// identifier wherever the server's local clock happens to sit.
    /// </summary>
    /// <param name="maxLength">
    ///   Trailing characters are trimmed from the base first, so the expiry suffix survives where
    ///   possible; the result is always &lt;= <paramref name="maxLength"/>.
    /// </param>
    /// <param name="fallback">Returned only if nothing usable survives sanitization.</param>
    public static string Generate(
        string? template, string? alias, string? commonName, DateTime notAfter, int maxLength, string fallback)
    {
        if (string.IsNullOrWhiteSpace(template))
            template = "{basename}-{NotAfter:yyyyMMdd}";

        // ToUniversalTime treats an Unspecified DateTime as local time. A format string that
        // DateTime.ToString rejects throws FormatException, which is not caught here.
        string suffixed = NotAfterToken().Replace(template,
            m => notAfter.ToUniversalTime().ToString(m.Groups[1].Value));

        // NormalizeSan of a null Common Name gives "cert", and an alias made only of rejected
        // characters, such as "***", sanitizes to "" and is replaced just below.
        string basename = Sanitize(string.IsNullOrWhiteSpace(alias) ? NormalizeSan(commonName) : alias);
        if (basename.Length == 0) basename = "cert";

        // The whole name is sanitized again, so literal template characters such as spaces also
        // become '-'.
        string identifier = Sanitize(suffixed.Replace("{basename}", basename));

        // Only ever trim the base, so the expiry suffix is never mangled and the name stays unique
        // per expiry even when the alias is long.
        while (identifier.Length > maxLength && basename.Length > 1)
        {
            // Default template, base "wc-example-com" (14) and maxLength 20: the name is 14+1+8=23
            // characters, 3 too long, so the base is cut to 11 characters and the name becomes
            // exactly 20.
            basename = basename[..Math.Max(1, basename.Length - (identifier.Length - maxLength))];
            identifier = Sanitize(suffixed.Replace("{basename}", basename));
        }

        if (identifier.Length == 0) return fallback;
        // The hard cut covers the case where the base is already one character and the rest of the
        // template alone exceeds maxLength.
        return identifier.Length > maxLength ? identifier[..maxLength] : identifier;
    }

    /// <summary>
    /// "*.example.com" -> "wc-example-com": lower-cased, a leading wildcard becomes "wc-", dots
    /// become dashes and any remaining '*' becomes 'x'. Empty input yields "cert".
    /// </summary>
    public static string NormalizeSan(string? san)
    {
        if (string.IsNullOrWhiteSpace(san)) return "cert";
        string s = san.Trim().ToLowerInvariant();
        // "*.Example.com" becomes "wc-example-com"; a '*' anywhere else, as in "a*.b", becomes
        // 'x', giving "ax-b".
        if (s.StartsWith("*.")) s = "wc-" + s[2..];
        return s.Replace('.', '-').Replace('*', 'x');
    }

    /// <summary>Replaces anything Windows cert-store keys and file names reject, then trims.</summary>
    public static string Sanitize(string? s) =>
        string.IsNullOrEmpty(s) ? "" : InvalidChars().Replace(s, "-").Trim('-');
}
