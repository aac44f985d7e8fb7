namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Configuration payload defined for executing a complete KEMP LoadMaster certificate rollout deployment cycle.
/// </summary>
public sealed record KempLoadMasterDeploymentConfig
{
    /// <summary>Target hostname or IP address of the KEMP LoadMaster appliance.</summary>
    public required string Host { get; init; }

    /// <summary>TCP port of the REST API management interface. Defaults to 443.</summary>
    public int Port { get; init; } = 443;

    /// <summary>Authentication mode used against the KEMP appliance.</summary>
    public KempAuthMode AuthMode { get; init; }

    /// <summary>Authentication session username.</summary>
    public string? Username { get; init; }

    /// <summary>DPAPI protected password payload block.</summary>
    public string? EncryptedPassword { get; init; }

    /// <summary>DPAPI protected client certificate PFX data.</summary>
    public string? EncryptedClientCertPfx { get; init; }

    /// <summary>DPAPI protected client certificate password.</summary>
    public string? EncryptedClientCertPassword { get; init; }

    /// <summary>Defines how handshake certificate trust validations are performed.</summary>
    public KempTlsMode TlsMode { get; init; }

    /// <summary>SHA-256 certificate fingerprint pinned for TLS validation.</summary>
    public string? PinnedThumbprintSha256 { get; init; }

    /// <summary>Target LoadMaster appliance serial number.</summary>
    public string? ApplianceSerial { get; init; }

    /// <summary>Deployment strategy used to apply certificate updates.</summary>
    public KempDeploymentStrategy Strategy { get; init; }

    /// <summary>String template applied when naming imported certificate identifiers on the device.</summary>
    public string IdentifierTemplate { get; init; } = "{basename}-{NotAfter:yyyyMMdd}";

    /// <summary>Optional alias for the certificate identifier.</summary>
    public string? IdentifierAlias { get; init; }

    /// <summary>Explicitly scoped targets paired as Real Server Identifiers and Virtual Services.</summary>
    public List<KempSelectedVirtualService> SelectedVirtualServices { get; init; } = new();

    /// <summary>Indicates whether updates should be pushed to Virtual Services.</summary>
    public bool ApplyToVirtualServices { get; init; } = true;

    /// <summary>Indicates whether the management interface certificate should be rotated.</summary>
    public bool ApplyToManagement { get; init; } = false;

    /// <summary>Enables removal of superseded previous certificates post-deployment.</summary>
    public bool PruneSupersededCertificate { get; init; } = false;
}
