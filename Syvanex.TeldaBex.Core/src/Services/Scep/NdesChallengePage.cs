/*
 * Builds the HTML reply that gives a network device its one-time challenge password and, when one
 * is supplied, the CA thumbprint grouped into hex sets. RenderHtml assembles the markup in a fixed
 * order. RenderUtf16 calls RenderHtml and puts the UTF-16LE byte-order mark in front of the
 * encoded text. FormatThumbprint is reached only through the thumbprint branch. Nothing is shared
 * between calls, so every render is independent.
 */
using System.Text;

namespace Syvanex.TeldaBex.Core.Services.Scep;

/// <summary>
/// Renders the HTML page an NDES-style endpoint returns to hand out a one-time
/// challenge password, optionally together with the CA certificate's thumbprint.
/// The body is served as UTF-16LE with a byte-order mark.
/// </summary>
public static class NdesChallengePage
{
    /// <summary>The fixed content type of the rendered body.</summary>
    public const string ContentType = "text/html; charset=utf-16";

    // The label placed in front of the challenge password.
    public const string PasswordPreamble = "The enrollment challenge password is:";

    /// <summary>
    /// The HTML body as a string. <see cref="RenderUtf16"/> encodes it for the wire.
    /// </summary>
    public static string RenderHtml(string challengePassword, int expiryMinutes, string? caThumbprint)
    {
        var html = new StringBuilder();
        html.Append("<HTML><HEAD><TITLE>Network Device Enrollment Service</TITLE></HEAD><BODY>");
        html.Append("<H1>Network Device Enrollment Service</H1>");
        html.Append("<P>Network Device Enrollment Service allows you to obtain certificates for routers ")
            .Append("or other network devices using the Simple Certificate Enrollment Protocol (SCEP).</P>");
        html.Append("<P>To complete certificate enrollment for your network device you will need the ")
            .Append("following information:</P>");
        // Omitted, not blank, when absent.
        if (!string.IsNullOrWhiteSpace(caThumbprint))
        {
            // The thumbprint paragraph is appended before the password paragraph, so on the page
            // it appears above the password.
            html.Append("<P>The thumbprint (hash value) for the CA certificate is: <B>")
                .Append(FormatThumbprint(caThumbprint))
                .Append("</B></P>");
        }
        // The password is appended exactly as passed, between bold tags after the preamble.
        html.Append("<P>").Append(PasswordPreamble)
            .Append(" <B>").Append(challengePassword).Append("</B></P>");
        // The integer is written as given, so 60 renders as "will expire within 60 minutes".
        html.Append("<P>This password can be used only once and will expire within ")
            .Append(expiryMinutes).Append(" minutes.</P>");
        html.Append("<P>Each enrollment requires a new challenge password. ")
            .Append("You can refresh this web page to obtain a new challenge password.</P>");
        html.Append("</BODY></HTML>");
        return html.ToString();
    }

    /// <summary>
    /// The reply body as UTF-16LE, preceded by its byte-order mark.
    /// </summary>
    public static byte[] RenderUtf16(string challengePassword, int expiryMinutes, string? caThumbprint)
    {
        var html = RenderHtml(challengePassword, expiryMinutes, caThumbprint);
        // GetBytes never emits the byte-order mark even when the encoding is configured with one,
        // which is why the preamble is requested separately on the next line.
        var encoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: true);
        // The collection expression copies the two-byte preamble and then the encoded body into
        // one new array.
        return [.. encoding.GetPreamble(), .. encoding.GetBytes(html)];
    }

    /// <summary>
    /// Groups a thumbprint's hex digits in 4-byte (8-digit) sets separated by spaces,
    /// e.g. <c>"9454F311 FC79FA09"</c>. Any character that is not a hex digit
    /// (<see cref="System.Uri.IsHexDigit(char)"/>) is dropped, so a thumbprint stored
    /// with e.g. colons still groups rather than leaking the delimiter into the body.
    /// </summary>
    internal static string FormatThumbprint(string thumbprint)
    {
        // Keep hex digits only, so delimiters or other characters stored with a
        // CA thumbprint are not echoed into the HTML body.
        var digits = new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        // If no hex digits survive the filter, for example with an input of only colons, the
        // result is an empty string.
        if (digits.Length == 0) return string.Empty;

        const int groupSize = 8; // 4 bytes
        // The capacity is the digits plus one separator per full group, so 40 digits reserve 45
        // characters, enough for the 4 spaces needed.
        var sb = new StringBuilder(digits.Length + digits.Length / groupSize);
        for (var i = 0; i < digits.Length; i += groupSize)
        {
            // The separator is written before every group except the first, so there is never a
            // leading or trailing space.
            if (i > 0) sb.Append(' ');
            // Math.Min trims the last group, so 20 digits become groups of 8, 8 and 4.
            sb.Append(digits.AsSpan(i, Math.Min(groupSize, digits.Length - i)));
        }
        return sb.ToString();
    }
}
