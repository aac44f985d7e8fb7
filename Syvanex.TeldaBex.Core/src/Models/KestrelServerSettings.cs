/*
 * Holds the settings for the server's own listener: HTTP and HTTPS ports, the TLS certificate
 * source with file, store or encrypted PFX details, and HSTS options. HttpsPort has no
 * initializer, so it is 0 unless set, while HttpPort defaults to 80.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Settings for Kestrel's own HTTPS listener, including TLS certificate source,
/// port, and HSTS configuration.
/// Stored as JSON inside <c>SystemSettings.ServerSettingsJson</c>.
/// </summary>
public sealed class KestrelServerSettings
{
    /// Port Kestrel listens on for HTTP. Default 80.
    public int HttpPort { get; set; } = 80;

    /// Port Kestrel listens on for HTTPS.
    public int HttpsPort { get; set; }

    /// Where the TLS certificate is loaded from.
    public TlsCertSource TlsCertSource { get; set; }

    /// Path to the certificate file.
    public string? CertFilePath { get; set; }

    /// Password for the certificate file.
    public string? CertFilePassword { get; set; }

    /// <summary>
    /// KeyFilePath has no default, and nothing in this class ties it to CertFilePath.
    /// </summary>
    public string? KeyFilePath { get; set; }

    /// Thumbprint of the certificate in the store.
    public string? CertThumbprint { get; set; }

    /// <summary>
    /// EncryptedServerPfx is one of several certificate fields, and TlsCertSource is the field that
    /// names which source applies.
    /// </summary>
    public string? EncryptedServerPfx { get; set; }

    /// Windows certificate store location: "LocalMachine" or "CurrentUser".
    public string CertStoreLocation { get; set; } = "LocalMachine";

    /// Whether HSTS headers are emitted.
    public bool HstsEnabled { get; set; }

    /// Days for the HSTS <c>max-age</c> directive. Default 365.
    public int HstsMaxAgeDays { get; set; } = 365;
}
