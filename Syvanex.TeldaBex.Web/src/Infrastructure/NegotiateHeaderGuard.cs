/*
 * Parses an Authorization header value by hand to decide, without throwing, whether it is a
 * Negotiate credential whose blob fails base64 decoding; the header middleware turns a true answer
 * into a 400.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Recognises an Authorization header that selects the Negotiate scheme but carries an invalid
/// credential blob.
///
/// The Negotiate authentication handler base64-decodes the credentials it was handed, and a
/// value that is not valid base64 makes it throw, which would otherwise surface as an HTTP 500.
/// </summary>
public static class NegotiateHeaderGuard
{
    const string Scheme = "Negotiate";

    /// <summary>
    /// True when the header offers Negotiate (in any letter case) but the token after the
    /// "Negotiate " prefix is not valid base64. False for every other shape, including the bare
    /// "Negotiate" with no token.
    /// </summary>
    public static bool IsMalformedNegotiate(string? authorizationHeader)
    {
        if (string.IsNullOrWhiteSpace(authorizationHeader))
        {
            return false;
        }

        var span = authorizationHeader.AsSpan().TrimStart();

        // The scheme token is case-insensitive on the wire.
        if (!span.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = span[Scheme.Length..];
        // Requiring whitespace after the scheme keeps a different scheme that only begins with the
        // same letters, such as "NegotiateX abc", from being judged. A bare "Negotiate" leaves
        // rest empty and reaches the empty-blob check.
        if (rest.Length > 0 && rest[0] is not (' ' or '\t'))
        {
            return false;
        }

        var blob = rest.Trim();
        // An empty blob is the bare scheme, not a malformed one. For a non-empty blob the probe
        // buffer is (length / 4 + 1) * 3 bytes, more than any valid decode needs: 8 characters get
        // 9 bytes where at most 6 decode. A false result therefore means bad content, never a
        // short buffer. "abc!" fails on '!' and "abc" fails on its length.
        if (blob.IsEmpty)
        {
            return false;
        }

        // A non-throwing probe; the decoded bytes are discarded.
        return !Convert.TryFromBase64Chars(blob, new byte[(blob.Length / 4 + 1) * 3], out _);
    }
}
