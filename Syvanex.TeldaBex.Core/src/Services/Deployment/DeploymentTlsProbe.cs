/*
 * Measures which certificate an endpoint actually serves by connecting over TCP, completing a
 * client TLS handshake with a caller-chosen SNI name, and hashing the presented leaf into the
 * SHA-1 and SHA-256 fingerprints held by ServedCertificate. GetServedThumbprintAsync wraps
 * GetServedCertificateAsync and keeps only the SHA-256 value. ServedCertificate lets a caller
 * compare an expected fingerprint against either hash, or pick which one to show. Nothing is
 * cached; each call opens and closes its own connection.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// The certificate actually being served to a TLS handshake for a given host:port, as both SHA-1
/// and SHA-256 fingerprints. Carrying both lets a deployed target be checked against whichever of
/// the two applies to the monitored configuration, on demand, without re-binding anything.
/// </summary>
public sealed record ServedCertificate(string Sha1, string Sha256)
{
    /// <summary>
    /// Whether <paramref name="expected"/> identifies this handshake-served certificate, matching
    /// case-insensitively on either the SHA-256 or the SHA-1 fingerprint. <c>false</c> when
    /// <paramref name="expected"/> is blank.
    /// </summary>
    public bool Matches(string expected)
    {
        // The blank check comes first, so null or whitespace input returns false without touching
        // the stored hashes. The case-insensitive comparison lets lowercase hex match the stored
        // fingerprints.
        return !string.IsNullOrWhiteSpace(expected)
            && (Sha1.Equals(expected, StringComparison.OrdinalIgnoreCase)
                || Sha256.Equals(expected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Which of the two fingerprints to show for a comparison against <paramref name="expected"/>:
    /// SHA-256 for a 64-character fingerprint, SHA-1 otherwise. Display-only; use
    /// <see cref="Matches"/> for the actual comparison.
    /// </summary>
    public string ForDisplay(string expected) =>
        expected?.Length == 64 ? Sha256 : Sha1;
}

/// <summary>
/// Probes a host:port by completing a TLS handshake and capturing the leaf certificate the server
/// presents, never installing or changing anything. It measures what a client actually sees on the
/// wire, separate from any claim about what was configured on the target server.
///
/// Note this proves only that <i>a</i> certificate for the requested SNI name is being served on
/// that endpoint. Which certificate it is (this caller's target vs another on the same host) is
/// judged by the caller, not here, since that needs the caller's own configuration.
/// </summary>
public static class DeploymentTlsProbe
{
    /// <summary>
    /// Opens a TCP connection to <paramref name="host"/>:<paramref name="port"/> and completes a TLS
    /// handshake as the client, sending <paramref name="sniHost"/> as the SNI name. Certificate
    /// chain/validity errors are deliberately accepted at the transport level: the purpose is to
    /// read the leaf the server presents, not to enforce PKI policy.
    /// </summary>
    /// <returns>
    /// Both fingerprints of the leaf certificate the server presented, or <c>null</c> if the
    /// handshake completed without the server returning a certificate at all.
    /// </returns>
    public static async Task<ServedCertificate?> GetServedCertificateAsync(
        string host,
        int port,
        string sniHost,
        CancellationToken ct = default)
    {
        // Declared before the SslStream, so it is disposed after it when the method exits,
        // whichever path it leaves by.
        using var tcp = new TcpClient();
        // Connection errors and cancellation are not caught here; they propagate to the caller as
        // exceptions rather than as a null result.
        await tcp.ConnectAsync(host, port, ct);

        // Accept any server certificate here (chain/validity are for callers to assess, separately
        // and on their own terms), so the served certificate can still be captured even when it
        // isn't itself trusted; that's the whole point of measuring rather than enforcing.
        await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
            (_, _, _, _) => true);

        // TargetHost is sent as the SNI name, so on a host serving several names it selects which
        // certificate the server presents. A failed handshake throws, just like a failed connect.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = sniHost,
        }, ct);

        // This null path is the only non-exception way this method reports that no certificate was
        // served; GetServedThumbprintAsync turns it into an empty string.
        if (ssl.RemoteCertificate is not { } cert) return null;

        // RemoteCertificate is typed X509Certificate; a full X509Certificate2 is needed for
        // GetCertHashString. Wrapping it doesn't change which certificate was served.
        using var cert2 = new X509Certificate2(cert);
        // GetCertHashString returns hex without separators, so SHA-1 gives 40 characters and
        // SHA-256 gives 64, which is the length ForDisplay uses to choose between them.
        return new ServedCertificate(
            Sha1: cert2.GetCertHashString(HashAlgorithmName.SHA1),
            Sha256: cert2.GetCertHashString(HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Opens a TCP connection to <paramref name="host"/>:<paramref name="port"/> and completes a TLS
    /// handshake as the client, sending <paramref name="sniHost"/> as the SNI name. Same semantics
    /// as <see cref="GetServedCertificateAsync"/>, but returns only the SHA-256 thumbprint of the
    /// served leaf certificate.
    /// </summary>
    /// <returns>
    /// The served certificate's SHA-256 thumbprint, or <see cref="string.Empty"/> if the handshake
    /// completed without the server returning a certificate at all.
    /// </returns>
    public static async Task<string> GetServedThumbprintAsync(
        string host,
        int port,
        string sniHost,
        CancellationToken ct = default)
    {
        // Collapses a null result to an empty string, so callers test for emptiness rather than
        // null; exceptions from the probe still pass straight through.
        return (await GetServedCertificateAsync(host, port, sniHost, ct))?.Sha256 ?? string.Empty;
    }
}
