namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

/// <summary>
/// Admin payload for initialising the CA — generates a self-signed root certificate
/// with an encrypted private key on the DPAPI file-backed store.
/// </summary>
/// <remarks>
/// Thin, flavour-appropriate contract type. The endpoint relays it into <c>CaService.Initialise()</c>,
/// which is the transport-agnostic home of the behaviour. Keeping the contract in the Web project
/// is the least-painful arrangement today: the contract and the Web surface evolve together, and
/// extracting to a shared transport-neutral type later remains possible.
/// </remarks>
public sealed record CaInitialiseRequest
{
    /// <summary>Gets the required subject common name for the root CA certificate.</summary>
    public required string CommonName { get; init; }

    /// <summary>Gets the optional subject organisation.</summary>
    public string? Organization { get; init; }

    /// <summary>Gets the optional subject organisational unit.</summary>
    public string? OrganizationalUnit { get; init; }

    /// <summary>Gets the optional subject country (ISO 3166-1 alpha-2).</summary>
    public string? Country { get; init; }

    /// <summary>Gets the optional subject state or province.</summary>
    public string? State { get; init; }

    /// <summary>Gets the optional subject locality.</summary>
    public string? Locality { get; init; }

    /// <summary>Gets the key algorithm name. Defaults to <c>"Rsa4096"</c>.</summary>
    public string KeyAlgorithm { get; init; } = "Rsa4096";

    /// <summary>
    /// Gets the key storage provider name (e.g. <c>"DpapiFile"</c>, <c>"A4smSecretDescriptor"</c>, <c>"A4smContainer"</c>).
    /// Defaults to <c>"DpapiFile"</c>.
    /// </summary>
    public string KeyStorageProvider { get; init; } = "DpapiFile";

    /// <summary>Gets the CA certificate validity period in years. Defaults to <c>10</c>.</summary>
    public int ValidityYears { get; init; } = 10;

    /// <summary>
    /// Gets the base URL for CRL and OCSP endpoints embedded in issued certificates
    /// (e.g. <c>"https://pki.example.com"</c>). Trailing slash is stripped.
    /// </summary>
    public required string BaseUrl { get; init; }

    /// <summary>
    /// Gets the optional path for the sealed key file. When <see langword="null"/>, the file
    /// store defaults to <c>&lt;AppData&gt;/TeldaBex/CA/&lt;caId&gt;.key</c>.
    /// </summary>
    public string? KeyStoragePath { get; init; }
}

/// <summary>
/// Public, JSON-friendly view of a CA as returned by the management API.
/// </summary>
/// <param name="Id">CA identifier.</param>
/// <param name="Name">Human-readable CA name.</param>
/// <param name="SubjectDn">CA subject distinguished name.</param>
/// <param name="CertificatePem">CA certificate PEM.</param>
/// <param name="KeyAlgorithm">Configured algorithm name.</param>
/// <param name="BaseUrl">Base URL embedded in issued certs' CDP/AIA extensions.</param>
/// <param name="SerialNumber">Hex serial number from the CA certificate.</param>
/// <param name="Thumbprint">SHA-256 thumbprint of the CA certificate.</param>
/// <param name="NotBefore">Certificate validity start (UTC).</param>
/// <param name="NotAfter">Certificate validity end (UTC).</param>
/// <param name="CreatedAt">When the CA was created (UTC).</param>
/// <param name="LastCrlGeneratedAt">When the most recent full CRL was generated (UTC), or null.</param>
/// <param name="LastDeltaCrlGeneratedAt">When the most recent delta CRL was generated (UTC), or null.</param>
/// <param name="CrlNumber">Current running CRL number (monotonic across full and delta within the same CA).</param>
/// <param name="IsActive">Whether the CA is currently Active.</param>
public sealed record CaResponse(
    Guid Id,
    string Name,
    string SubjectDn,
    string CertificatePem,
    string KeyAlgorithm,
    string BaseUrl,
    string SerialNumber,
    string Thumbprint,
    DateTime NotBefore,
    DateTime NotAfter,
    DateTime CreatedAt,
    DateTime? LastCrlGeneratedAt,
    DateTime? LastDeltaCrlGeneratedAt,
    long CrlNumber,
    bool IsActive);
