/*
 * Connects over TCP to a host and port and runs a TLS client handshake that accepts whatever
 * certificate the server presents. It collects the presented chain through the validation
 * callback. If the callback supplied nothing, it falls back to the stream's remote certificate,
 * and if only a leaf is known it asks the local X509Chain engine for the issuers. Each certificate
 * is then summarised by Describe into a ServerChainResult holding the leaf and its issuers. One
 * linked token, cancelled after the timeout, bounds both the connect and the handshake.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Services.Apple;

/// <summary>
/// Opens a TLS handshake to a target server and returns the certificate chain it presented.
/// The connection is deliberately permissive so we can read the chain even when it does not
/// validate — the point of fetching it is to ADD the CA to a trust store, which you cannot do
/// for a chain you could not already trust. Nothing is sent; the handshake is terminated locally.
/// </summary>
public sealed class ServerCertificateChainFetcher
{
    public const int DefaultPort = 636;

    public async Task<ServerChainResult> FetchAsync(
        string host,
        int port,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");
        }

        // Either the caller's cancellation or the timeout elapsing cancels the connect and the
        // handshake. The later local chain building does not observe this token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, cts.Token);

        // Capture every certificate in whatever chain the peer offered; leaf is index 0.
        var presented = new List<X509Certificate2>();
        // The callback fills the captured list during AuthenticateAsClientAsync, so the list has
        // to exist before the stream is built. Returning true lets the handshake complete even
        // when validation fails. Because leaveInnerStreamOpen is false, disposing ssl also closes
        // the TCP stream.
        using var ssl = new SslStream(
            tcp.GetStream(),
            leaveInnerStreamOpen: false,
            (_, _, chain, _) =>
            {
                if (chain is not null)
                {
                    // Each element is copied into a new X509Certificate2, so the list holds its
                    // own instances rather than the chain's.
                    presented.AddRange(chain.ChainElements.Select(e => new X509Certificate2(e.Certificate)));
                }
                return true;
            });

        // SslProtocols.None leaves protocol choice to the operating system. With revocation
        // checking off, an unreachable revocation endpoint cannot block reading the chain.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            EnabledSslProtocols = SslProtocols.None, // OS default (TLS 1.2+ on modern Windows)
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        }, cts.Token);

        // Prefer the full chain from the handshake; fall back to the single leaf we can see.
        if (presented.Count == 0)
        {
            var remote = ssl.RemoteCertificate;
            if (remote is not null)
            {
                presented.Add(new X509Certificate2(remote));
            }
        }

        // If no certificate was seen at all, leaf is null and issuers is empty, so the result has
        // a null Leaf and an empty Issuers list.
        var leaf = presented.FirstOrDefault();
        var issuers = presented.Skip(1).ToList();

        // If only the leaf arrived, ask the local chain engine for the rest using the system
        // trust store. This is a best effort: an intermediate the OS does not already hold will
        // not resolve offline, and we say so rather than inventing a CA.
        if (issuers.Count == 0 && leaf is not null)
        {
            issuers.AddRange(ResolveIssuersLocally(leaf));
        }

        var result = new ServerChainResult(
            Leaf: leaf is null ? null : Describe(leaf),
            Issuers: [.. issuers.Select(Describe)]);

        // Describe copies out everything the result needs, so the certificate instances can be
        // released now. Disposing an instance twice is harmless.
        foreach (var cert in presented.Concat(issuers))
        {
            cert.Dispose();
        }

        return result;
    }

    private static IEnumerable<X509Certificate2> ResolveIssuersLocally(X509Certificate2 leaf)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // AllFlags ignores every verification error, so Build returns whatever elements it found
        // even for an untrusted or expired chain. Its boolean result is not used.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;

        try
        {
            chain.Build(leaf);
        }
        catch
        {
            // An exception from Build yields no issuers instead of failing the whole fetch.
            return Array.Empty<X509Certificate2>();
        }

        // When the local store holds no issuer, the chain contains only the leaf, so Skip(1)
        // leaves an empty list.
        return chain.ChainElements
            .Skip(1) // element 0 is the leaf
            .Select(e => new X509Certificate2(e.Certificate))
            .ToList();
    }

    /// <summary>
    /// IsSelfSigned compares the subject and issuer name strings only and checks no signature. The
    /// SHA-256 thumbprint is uppercase hex from Convert.ToHexString, and NotAfter is converted to
    /// UTC.
    /// </summary>
    private static ServerCertificateInfo Describe(X509Certificate2 cert) => new(
        cert.Subject,
        cert.Issuer,
        AgentGroupProfileService.DescribeSubject(cert),
        Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)),
        cert.NotAfter.ToUniversalTime(),
        IsSelfSigned: cert.Subject == cert.Issuer,
        cert.ExportCertificatePem());
}

public sealed record ServerChainResult(
    ServerCertificateInfo? Leaf,
    IReadOnlyList<ServerCertificateInfo> Issuers);
