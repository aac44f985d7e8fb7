/*
 * Describes the Agent Identity CA as a set of calls: provisioning it, handing out its certificate
 * and trust material, checking serials for revocation, renewing or rotating it, and issuing the
 * agent-port server certificate. CA certificates come back as BouncyCastle objects, while the
 * agent TLS certificate is a .NET X509Certificate2.
 */
using System.Security.Cryptography.X509Certificates;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// The Agent Identity CA and its agent-port server certificate. Registered as a singleton.
/// </summary>
public interface IAgentIdentityCaService
{
    Task<CertificateAuthority> GetOrProvisionAsync(CancellationToken ct = default);

    Task<Org.BouncyCastle.X509.X509Certificate> GetCaCertificateAsync(CancellationToken ct = default);

    Task<string> GetCaCertPemAsync(CancellationToken ct = default);

    Task<string> GetTrustBundlePemAsync(CancellationToken ct = default);

    Task<IReadOnlyList<Org.BouncyCastle.X509.X509Certificate>> GetTrustedCaCertificatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Synchronous, and takes the serial as hex text.
    /// </summary>
    bool IsRevoked(string serialHex);

    Task RefreshRevokedSerialsAsync(CancellationToken ct = default);

    /// <summary>
    /// Renewal and rekey both default to ten years; only the rekey returns the resulting authority.
    /// </summary>
    Task RenewSameKeyAsync(int validityYears = 10, CancellationToken ct = default);

    Task<CertificateAuthority> RotateRekeyAsync(int validityYears = 10, CancellationToken ct = default);

    Task<int> RetireSupersededAsync(CancellationToken ct = default);

    Task<AgentIdentityCaStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes the server hostname plus optional extra DNS names.
    /// </summary>
    Task<X509Certificate2> GetOrProvisionAgentTlsCertAsync(
        string serverHostname,
        IEnumerable<string>? additionalDnsNames = null,
        CancellationToken ct = default);
}
