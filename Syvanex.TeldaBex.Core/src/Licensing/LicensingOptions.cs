namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// Configuration for the license-distribution layer — how a TeldaBex agent
/// obtains and validates its license/authorization by calling home to the
/// licensing server.
///
/// Bound from the "Licensing" configuration section:
/// <code>
/// "Licensing": {
///   "Enabled": true,
///   "ServerUrl": "https://licensegate.example",
///   "ProductId": "syvanex-teldabex",
///   "HeartbeatIntervalHours": 12,
///   "AllowUntrustedTls": false
/// }
/// </code>
/// </summary>
public sealed class LicensingOptions
{
    /// <summary>Configuration section name.</summary>
    public const string SectionName = "Licensing";

    /// <summary>
    /// Whether licensing is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Base URL of the licensing server. Defaults to <see cref="ProductionServerUrl"/>.
    /// </summary>
    public string ServerUrl { get; set; } = ProductionServerUrl;

    /// <summary>
    /// The TeldaBex product id as registered on the licensing server.
    /// This must match the server-side product id exactly.
    /// </summary>
    public string ProductId { get; set; } = "syvanex-teldabex";

    /// <summary>
    /// How often (hours) the call-home service re-calls the server.
    /// </summary>
    public int HeartbeatIntervalHours { get; set; } = 12;

    /// <summary>
    /// TEST/DEV ONLY. Set this true ONLY to temporarily allow an untrusted/self-signed
    /// HTTPS certificate against a local dev instance. MUST stay false in production.
    /// </summary>
    public bool AllowUntrustedTls { get; set; }

    /// <summary>
    /// Optional public key PEM used to validate call-home authorization tokens.
    /// When null or empty, the key embedded in the assembly is used.
    /// </summary>
    public string? ServerPublicKeyPem { get; set; }

    // ---- Server-URL configuration states -------------------------------------

    /// <summary>The production licensing server host.</summary>
    public const string ProductionServerUrl = "https://licensegate.example";
}
