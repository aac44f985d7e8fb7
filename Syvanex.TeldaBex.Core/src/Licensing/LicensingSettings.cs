namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// Configuration for call-home activation — the app contacting its license authority to confirm a key is still
/// licensed. Disabled by default.
/// </summary>
public sealed class LicensingSettings
{
    /// <summary>Master switch for call-home.</summary>
    public bool Enabled { get; set; }

    /// <summary>Base URL of the license authority this installation talks to.</summary>
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>How often (hours) the installation re-validates with the authority. Default 12 h.</summary>
    public int HeartbeatIntervalHours { get; set; } = 12;

    /// <summary>
    /// Diagnostics escape hatch for a private authority presenting a self-signed or internally-trusted certificate.
    /// Leave false in production; trust the authority's real certificate instead.
    /// </summary>
    public bool AllowUntrustedTls { get; set; }
}
