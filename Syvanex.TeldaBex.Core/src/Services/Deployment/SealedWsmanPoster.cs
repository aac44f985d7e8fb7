/*
 * Sends SOAP requests encrypted with an NTLM session context. The first post runs the handshake
 * and keeps the established context, and every later post reuses it. Each body is encrypted and
 * signed, then framed as two multipart parts. A reply is decrypted only when its Content-Type says
 * it is multipart/encrypted, and otherwise it is read as plain text. The handshake and all sealed
 * traffic are kept on one pooled connection, because the context belongs to that connection.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// The SPNEGO-session-encrypted ("sealed") SOAP transport. After an NTLM handshake every
/// request body travels as a MIME multipart part, encrypted and signed with the negotiated
/// context; encrypted response parts are decrypted the same way.
/// </summary>
internal sealed class SealedWsmanPoster : IWsmanPoster
{
    private const string Boundary = "Encrypted Boundary";
    private const string EncryptedContentType =
        "multipart/encrypted;protocol=\"application/HTTP-SPNEGO-session-encrypted\";boundary=\"" + Boundary + "\"";
    private const string OctetStreamMarker = "Content-Type: application/octet-stream\r\n";
    /// <summary>
    /// The only signature length that Seal accepts and the size that Unseal's output buffer is
    /// sized around.
    /// </summary>
    private const int NtlmSignatureLength = 16;

    private readonly SocketsHttpHandler _handler;
    private readonly HttpClient _client;
    private readonly NetworkCredential _credential;
    private readonly string _host;
    private readonly string _displayUser;
    /// <summary>
    /// Stays null until a handshake succeeds, and is disposed together with the poster.
    /// </summary>
    private NegotiateAuthentication? _auth;

    public SealedWsmanPoster(string host, NetworkCredential credential, string displayUser, TimeSpan timeout)
    {
        _host = host;
        _credential = credential;
        _displayUser = displayUser;
        _handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            // NTLM authenticates the connection, not the request: the handshake and every
            // sealed message have to travel over the same connection.
            MaxConnectionsPerServer = 1,
            PooledConnectionLifetime = Timeout.InfiniteTimeSpan,
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),
        };
        _client = new HttpClient(_handler) { Timeout = timeout };
    }

    public async Task<WsmanReply> PostAsync(string url, string soap, CancellationToken ct)
    {
        // If the handshake throws, _auth stays null and the next post starts a new handshake.
        _auth ??= await AuthenticateAsync(url, ct);

        var body = System.Text.Encoding.UTF8.GetBytes(soap);
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(Seal(body)),
        };
        request.Content.Headers.TryAddWithoutValidation("Content-Type", EncryptedContentType);

        using var response = await _client.SendAsync(request, ct);
        var reply = await response.Content.ReadAsByteArrayAsync(ct);
        // Only a reply whose Content-Type contains multipart/encrypted is unsealed. Any other
        // reply, such as a plain error page, is decoded directly as UTF-8.
        var isSealed = response.Content.Headers.TryGetValues("Content-Type", out var types)
            && types.Any(v => v.Contains("multipart/encrypted", StringComparison.OrdinalIgnoreCase));
        var clear = System.Text.Encoding.UTF8.GetString(isSealed ? Unseal(reply) : reply);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The target no longer accepts this context; the next post runs a new handshake.
            _auth?.Dispose();
            _auth = null;
        }
        return new WsmanReply((int)response.StatusCode, response.IsSuccessStatusCode, clear,
                              PlainWsmanPoster.WwwAuthenticateOf(response));
    }

    /// <summary>
    /// Exchanges NTLM tokens through empty-bodied probes until the context is established.
    /// Only a 401 carrying a Negotiate token continues the exchange; any other reply while a
    /// token is still owed is a rejection, as is a failed reply to the final token.
    /// </summary>
    private async Task<NegotiateAuthentication> AuthenticateAsync(string url, CancellationToken ct)
    {
        var auth = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
        {
            Package = "NTLM",
            Credential = _credential,
            TargetName = "HTTP/" + _host,
            RequiredProtectionLevel = ProtectionLevel.EncryptAndSign,
        });
        try
        {
            byte[]? token = null;
            // The exchange is capped at six rounds. If the context is still not authenticated
            // after that, it fails the check that follows the loop.
            for (var round = 0; round < 6; round++)
            {
                // On the first round token is null, so the context produces its opening message.
                // Later rounds feed it the challenge taken from the previous 401.
                var blob = auth.GetOutgoingBlob(token, out var status);
                if (status is not (NegotiateAuthenticationStatusCode.Completed or NegotiateAuthenticationStatusCode.ContinueNeeded))
                    throw new InvalidOperationException(
                        $"WinRM authentication to {url} failed before reaching the target ({status}) " +
                        $"[user={_displayUser}]. Check the username (DOMAIN\\user or user@domain) and the password.");
                // A missing or empty blob ends the loop only if the context already counts as
                // authenticated. Otherwise there is nothing to send, which counts as a failure.
                if (blob is not { Length: > 0 })
                {
                    if (auth.IsAuthenticated)
                        break;
                    throw new InvalidOperationException(
                        $"WinRM authentication to {url} produced no token [user={_displayUser}].");
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(Array.Empty<byte>()) };
                request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/soap+xml;charset=UTF-8");
                request.Headers.TryAddWithoutValidation("Authorization", "Negotiate " + Convert.ToBase64String(blob));
                using var response = await _client.SendAsync(request, ct);
                // The body is read in full so that the single connection is free for the next
                // probe.
                await response.Content.ReadAsByteArrayAsync(ct);
                var challenge = NegotiateToken(response);

                if (status == NegotiateAuthenticationStatusCode.Completed)
                {
                    // The final client token was sent; the target answers the probe itself. A
                    // rejection is still a rejection - this probe carried our last credential.
                    if (!response.IsSuccessStatusCode)
                        throw AuthRejected(url, (int)response.StatusCode, PlainWsmanPoster.WwwAuthenticateOf(response));
                    break;
                }
                // The exchange continues only on a 401 that carries a decodable Negotiate token.
                // Any other status, or a 401 without that token, is a rejection.
                if (response.StatusCode != HttpStatusCode.Unauthorized || challenge == null)
                    throw AuthRejected(url, (int)response.StatusCode, PlainWsmanPoster.WwwAuthenticateOf(response));
                token = challenge;
            }
            if (!auth.IsAuthenticated)
                throw new InvalidOperationException($"WinRM authentication to {url} did not complete [user={_displayUser}].");
            return auth;
        }
        catch
        {
            // The context is disposed on every failure path, so a failed handshake leaves nothing
            // behind.
            auth.Dispose();
            throw;
        }
    }

    private InvalidOperationException AuthRejected(string url, int status, string wwwAuthenticate) =>
        new(
            $"WinRM HTTP {status} from {url} [user={_displayUser}, WWW-Authenticate={wwwAuthenticate}]. " +
            "The target rejected the credentials during authentication. Check the password, that the " +
            "account may use WinRM on the target (local Administrators or Remote Management Users), and " +
            "the username format: DOMAIN\\user or user@domain for a domain account - a bare username may " +
            "be read as a local account on the target.");

    /// <summary>
    /// Returns the first WWW-Authenticate value that begins with "Negotiate ", decoded from base64.
    /// It returns null when the header is absent, when no value matches, or when the token is not
    /// valid base64, and the caller then treats the reply as a rejection.
    /// </summary>
    private static byte[]? NegotiateToken(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("WWW-Authenticate", out var values))
            return null;
        foreach (var value in values)
        {
            var v = value.Trim();
            if (v.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase))
            {
                try { return Convert.FromBase64String(v["Negotiate ".Length..].Trim()); }
                catch (FormatException) { return null; }
            }
        }
        return null;
    }

    /// <summary>
    /// Encrypts the message and frames it as a two-part multipart body: a header part that
    /// names the clear message length, then a data part holding the signature length (four
    /// bytes, little-endian) followed by the signature and the encrypted message.
    /// </summary>
    private byte[] Seal(byte[] plain)
    {
        var writer = new ArrayBufferWriter<byte>(plain.Length + 64);
        // Wrap must report Completed and confirm that encryption was applied. A message that was
        // only signed is refused.
        var status = _auth!.Wrap(plain, writer, requestEncryption: true, out var encrypted);
        if (status != NegotiateAuthenticationStatusCode.Completed || !encrypted)
            throw new InvalidOperationException($"Could not encrypt the WinRM request ({status}).");

        var sealed_ = writer.WrittenSpan;
        // With encryption the ciphertext is as long as the clear text, so the extra bytes are the
        // signature. For example, 100 clear bytes wrapped into 116 leave a signature of 16.
        var signatureLength = sealed_.Length - plain.Length;
        if (signatureLength != NtlmSignatureLength)
            throw new InvalidOperationException(
                $"Unexpected WinRM message signature length {signatureLength} (expected {NtlmSignatureLength} for NTLM).");

        using var body = new MemoryStream(sealed_.Length + 256);

        // Writes the multipart framing lines as ASCII straight into the body stream.
        void Ascii(string s) => body.Write(Encoding.ASCII.GetBytes(s));

        Ascii("--" + Boundary + "\r\n");
        Ascii("\tContent-Type: application/HTTP-SPNEGO-session-encrypted\r\n");
        // The announced length is the clear message size. Unseal on the receiving side uses this
        // same field to find where each encrypted part ends.
        Ascii($"\tOriginalContent: type=application/soap+xml;charset=UTF-8;Length={plain.Length}\r\n");
        Ascii("--" + Boundary + "\r\n");
        Ascii("\t" + OctetStreamMarker);
        Span<byte> length = stackalloc byte[4];
        // With a 16-byte signature, the four bytes written are 10 00 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(length, signatureLength);
        body.Write(length);
        body.Write(sealed_);
        Ascii("--" + Boundary + "--\r\n");
        return body.ToArray();
    }

    /// <summary>
    /// Reads every sealed part of the response and concatenates the recovered messages in
    /// order: a response delivered in more than one part carries one message each, and ending
    /// at the first length-valid part would truncate.
    /// </summary>
    private byte[] Unseal(byte[] response)
    {
        // Latin-1 maps each byte to exactly one character, so string indexes found here are also
        // valid byte offsets into the response.
        var text = Encoding.Latin1.GetString(response);
        using var messages = new MemoryStream();
        var from = 0;
        while (true)
        {
            // Each part starts at an OriginalContent header. When no further header is found after
            // the current position, all parts have been read.
            var token = text.IndexOf("OriginalContent:", from, StringComparison.Ordinal);
            if (token < 0)
                break;
            var lengthAt = text.IndexOf("Length=", token, StringComparison.Ordinal);
            var lineEnd = lengthAt < 0 ? -1 : text.IndexOf('\r', lengthAt);
            // The number is the text between "Length=" and the next carriage return. If either
            // marker is missing or the text is not an integer, the response is rejected.
            if (lengthAt < 0 || lineEnd < 0 || !int.TryParse(text.AsSpan(lengthAt + "Length=".Length, lineEnd - lengthAt - "Length=".Length), out var messageLength))
                throw new InvalidOperationException("The encrypted WinRM response has no readable length.");

            var part = text.IndexOf(OctetStreamMarker, token, StringComparison.Ordinal);
            if (part < 0)
                throw new InvalidOperationException("The encrypted WinRM response has no data part.");
            var content = part + OctetStreamMarker.Length;
            // The four bytes after the marker give the signature length in little-endian order.
            // With 16 and Length=100, sealedLength is 116.
            var signatureLength = BinaryPrimitives.ReadInt32LittleEndian(response.AsSpan(content, 4));
            var sealedLength = signatureLength + messageLength;
            // The signature and the encrypted message together must fit inside the bytes actually
            // received.
            if (signatureLength < 0 || content + 4 + sealedLength > response.Length)
                throw new InvalidOperationException("The encrypted WinRM response is truncated.");

            var output = new ArrayBufferWriter<byte>(messageLength + NtlmSignatureLength);
            var status = _auth!.Unwrap(response.AsSpan(content + 4, sealedLength), output, out var decrypted);
            // The decrypted message must match the announced length exactly. Otherwise the part
            // counts as a decrypt failure.
            if (status != NegotiateAuthenticationStatusCode.Completed || !decrypted || output.WrittenCount != messageLength)
                throw new InvalidOperationException($"Could not decrypt the WinRM response ({status}).");
            messages.Write(output.WrittenSpan);
            // The next search starts right after this part's encrypted bytes. In the example that
            // is content + 4 + 116.
            from = content + 4 + sealedLength;
        }
        // A response with no OriginalContent part is an error. It is never returned as an empty
        // message.
        if (messages.Length == 0)
            throw new InvalidOperationException("The encrypted WinRM response contained no message.");
        return messages.ToArray();
    }

    public void Dispose()
    {
        // The negotiated context is released first, then the client, then its handler.
        _auth?.Dispose();
        _client.Dispose();
        _handler.Dispose();
    }
}
