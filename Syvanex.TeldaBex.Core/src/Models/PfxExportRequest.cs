namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Request to export a certificate chain as a PKCS#12 (PFX) file.
/// Supports both private-stored certificates (with private key) and public certificate chains (CA + intermediate + root, no private key).
/// </summary>
public sealed class PfxExportRequest
{
    /// <summary>
    /// Base64-encoded DER certificate.
    /// </summary>
    public required string CertificatePem { get; init; }
    /// <summary>
    /// Optional base64-encoded DER private key PEM. If provided, produces a password-protected PFX bundle.
    /// </summary>
    public string? PrivateKeyPem { get; init; }
    /// <summary>
    /// Optional base64-encoded DER certificate chains. If provided, certificates are added to the bundle.
    /// </summary>
    public string? ChainPem { get; init; }
    /// <summary>
    /// Optional password to protect the PFX bundle (used if PrivateKeyPem is non-null).
    /// If null, the PFX is created without a password (for public certificates).
    /// </summary>
    public string? Password { get; init; }
    /// <summary>
    /// Friendly name for the certificate in the PFX bundle.
    /// </summary>
    public string? FriendlyName { get; init; }
}
