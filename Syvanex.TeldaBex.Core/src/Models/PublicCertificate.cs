/*
 * Tracks one publicly issued certificate the platform renews: its names, thumbprint, serial,
 * issuer, PEM, encrypted bundle and validity dates. The renewal settings pick a provider,
 * configuration JSON, optional ACME account and DNS provider, challenge type and trigger
 * threshold. With the default trigger of 30 days, a certificate expiring in 31 days is not yet due
 * and one expiring in 30 is. Deployment targets and runs attach through the collections, as do the
 * ACME orders placed for it.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// An ACME-issued certificate managed and automatically renewed by TeldaBex.
/// The private key PEM is stored encrypted (protected by ICredentialProtector).
/// </summary>
public sealed class PublicCertificate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string CommonName { get; set; }
    public List<string> SubjectAlternativeNames { get; set; } = [];
    /// <summary>
    /// Thumbprint, serial, issuer and PEM default to empty strings rather than null. A row created
    /// before first issuance therefore passes non-null checks but carries no certificate.
    /// </summary>
    public string Thumbprint { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string IssuingCa { get; set; } = string.Empty;
    public string CertificatePem { get; set; } = string.Empty;

    /// <summary>Base64-encoded PKCS#12 (PFX) bundle of the certificate chain.
    /// Encrypted at rest by ICredentialProtector. Null for certificates without a bundled private key.</summary>
    public string? EncryptedPfxBase64 { get; set; }

    /// <summary>
    /// Start of the certificate's own validity period.
    /// </summary>
    public DateTime? NotBefore { get; set; }

    /// <summary>
    /// End of the certificate's own validity period.
    /// </summary>
    public DateTime? NotAfter { get; set; }

    /// <summary>
    /// How the certificate is renewed when the trigger threshold is reached.
    /// </summary>
    public PublicCaRenewalProvider RenewalProvider { get; set; }

    /// <summary>
    /// JSON config blob whose shape varies by <see cref="RenewalProvider"/>.
    /// For Manual: <c>{"notes":"..."}</c>.
    /// For WebHook: <c>{"url":"...","method":"POST","headers":{...},"approvalPending":true,"externalReferenceId":"..."}</c>
    /// where <c>url</c> and <c>headers</c> are {{ARG:...}}-sealed before persistence (AES-256-GCM)
    /// and the reissue endpoint authenticates with the built-in REST-protocol API key
    /// presented as <c>Authorization: api-key &lt;key&gt;</c>.
    /// For Acme: <c>{"directoryUrl":"https://acme-v02.api.letsencrypt.org/directory","challengeType":"Http01"}</c>.
    /// </summary>
    public string? RenewalConfigJson { get; set; }

    /// <summary>
    /// Set when <see cref="RenewalProvider"/> is Acme. Null for all other providers.
    /// </summary>
    public Guid? AcmeAccountId { get; set; }
    /// <summary>
    /// AcmeAccountId and DnsProviderId each pair with a navigation property, and nothing here
    /// checks them against RenewalProvider or ChallengeType.
    /// </summary>
    public AcmeAccount? AcmeAccount { get; set; }

    /// <summary>
    /// Set when <see cref="ChallengeType"/> is Dns01. Null for Http01 certificates.
    /// </summary>
    public Guid? DnsProviderId { get; set; }
    public DnsProviderRecord? DnsProvider { get; set; }

    /// <summary>
    /// No initializer, so ChallengeType starts at the enum's zero value.
    /// </summary>
    public AcmeChallengeType ChallengeType { get; set; }

    /// <summary>
    /// Renewal is triggered when <c>NotAfter - now &lt;= RenewalTriggerDays</c>.
    /// The renewal background service reads this rather than carrying a hardcoded value.
    /// </summary>
    public int RenewalTriggerDays { get; set; } = 30;

    /// <summary>
    /// Also without an initializer, so a new row starts at the enum's zero status until set.
    /// </summary>
    public PublicCertificateStatus Status { get; set; }
    public bool IsActive { get; set; } = true;
    public KeyAlgorithm CertKeyAlgorithm { get; set; } = KeyAlgorithm.EcdsaP256;
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both stay null until the first renewal or deployment records a time.
    /// </summary>
    public DateTime? LastRenewedAt { get; set; }
    public DateTime? LastDeployedAt { get; set; }
    public ICollection<AcmeOrder> AcmeOrders { get; init; } = [];
    public ICollection<DeploymentTarget> DeploymentTargets { get; init; } = [];
    public ICollection<DeploymentRun> DeploymentRuns { get; init; } = [];
}
