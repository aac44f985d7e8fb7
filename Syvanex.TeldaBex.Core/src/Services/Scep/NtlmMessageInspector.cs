/*
 * Turns a base64 NTLM token into an NtlmInfo record for logging which identity a device used.
 * TryParse decodes the token, checks the eight-byte signature and reads the message type. Only a
 * type 3 goes on to ReadSecurityBuffer, once for each fixed descriptor: domain, user and
 * workstation. Failures yield null instead of an exception, either for the whole token or for a
 * single field. NtlmInfo.Describe turns the result into a log line.
 */
using System.Text;

namespace Syvanex.TeldaBex.Core.Services.Scep;

/// <summary>
/// Inspects an NTLM token for SCEP diagnostics: which domain, user and workstation
/// a device declares when it authenticates.
/// </summary>
/// <remarks>
/// Reads only what a Type 3 <i>Authenticate</i> message carries at fixed offsets:
/// the domain name buffer at 28, the user name buffer at 36 and the workstation
/// buffer at 44. Every string there is read as UTF-16LE. Any other message type is
/// reported by its type alone.
/// </remarks>
public static class NtlmMessageInspector
{
    /// <summary>NTLMSSP\0 — the protocol signature every NTLM message begins with.</summary>
    private static readonly byte[] Signature = "NTLMSSP\0"u8.ToArray();

    /// <summary>
    /// Parses a base64 NTLM token (the body of an <c>NTLM &lt;base64&gt;</c>
    /// authorization header, with the scheme already stripped). Returns <c>null</c> —
    /// rather than throwing — for anything that is not NTLM or is too short to parse,
    /// because diagnostics must never be able to break the request they observe.
    /// </summary>
    public static NtlmInfo? TryParse(string? base64Token)
    {
        // Null, empty or whitespace-only input returns before any decoding is attempted.
        if (string.IsNullOrWhiteSpace(base64Token)) return null;

        byte[] raw;
        // Trim drops whitespace left around the token when it came from a header; malformed base64
        // raises FormatException and becomes null.
        try { raw = Convert.FromBase64String(base64Token.Trim()); }
        catch (FormatException) { return null; }

        // Signature (8) + message type (4). Anything shorter is not an NTLM message
        // this class can describe.
        if (raw.Length < 12) return null;
        // The length check above guarantees that indices 0 to 7 exist, so this comparison cannot
        // run past the array.
        for (var i = 0; i < Signature.Length; i++)
        {
            if (raw[i] != Signature[i]) return null;
        }

        var messageType = BitConverter.ToInt32(raw, 8); // little-endian

        // Only a Type 3 carries names. For anything else report the type and nothing
        // else rather than reading fields that are not there.
        if (messageType != 3) return new NtlmInfo(messageType, Domain: null, User: null, Workstation: null);

        // A short type 3 still yields a record. A 40-byte message gives a domain (28 + 8 ≤ 40),
        // but no user or workstation (36 + 8 > 40).
        return new NtlmInfo(
            MessageType: 3,
            Domain:      ReadSecurityBuffer(raw, 28),
            User:        ReadSecurityBuffer(raw, 36),
            Workstation: ReadSecurityBuffer(raw, 44));
    }

    /// <summary>
    /// Reads an 8-byte security buffer — <c>Length</c> (2), <c>MaximumLength</c> (2),
    /// <c>BufferOffset</c> (4, little-endian) — and decodes the string it points to as
    /// UTF-16LE. Returns <c>null</c> for an empty or out-of-range buffer, so a
    /// truncated message yields partial information rather than an exception.
    /// </summary>
    private static string? ReadSecurityBuffer(byte[] raw, int at)
    {
        // The check needs the whole eight-byte descriptor, because the offset is read from bytes
        // at+4 to at+7.
        if (at + 8 > raw.Length) return null;
        // The value counts bytes, so the user "ADMIN" has a length of 10.
        var length = BitConverter.ToUInt16(raw, at);          // "Length": bytes, not characters
        var offset = BitConverter.ToInt32(raw, at + 4);
        // The string must lie entirely inside the token. With offset 64 and length 10, raw must
        // hold at least 74 bytes.
        if (length == 0 || offset < 0 || offset + length > raw.Length) return null;

        // Any exception from decoding becomes a null field, the same result as an out-of-range
        // buffer.
        try { return Encoding.Unicode.GetString(raw, offset, length); }
        catch { return null; }
    }

    /// <summary>
    /// The identity an NTLM Type 3 declares: domain and user, plus the workstation it
    /// claims. <c>Domain</c>/<c>User</c>/<c>Workstation</c> are <c>null</c> for any
    /// other message type.
    /// </summary>
    public sealed record NtlmInfo(
        int MessageType,
        string? Domain,
        string? User,
        string? Workstation)
    {
        /// <summary>
        /// Human-readable rendering for the access log, naming the message type so a
        /// Type 1 is not mistaken for a Type 3 that failed to parse.
        /// </summary>
        public string Describe() => MessageType switch
        {
            1 => "Type 1 (Negotiate) — the client is starting an NTLM handshake",
            2 => "Type 2 (Challenge) — unexpected from a client",
            3 => $"Type 3 (Authenticate) — domain '{Domain}', user '{User}', workstation '{Workstation}'",
            _ => $"unrecognised NTLM message type {MessageType}"
        };
    }
}
