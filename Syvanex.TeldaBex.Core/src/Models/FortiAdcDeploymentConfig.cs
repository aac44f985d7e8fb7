namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Represents a targeted certificate mapping for a FortiADC certificate group member.
/// </summary>
public sealed record FortiAdcSelectedCertGroup
{
    /// <summary>The name of the FortiADC group.</summary>
    public required string GroupName { get; init; }

    /// <summary>The unique identifier assigned to the specific member within the group.</summary>
    public required string MemberId { get; init; }

    /// <summary>The certificate required on this specific member.</summary>
    public string ExpectedCertificate { get; init; }

    /// <summary>Tracking indicator noting what uses this certificate.</summary>
    public string UsedBy { get; init; }
}

/// <summary>
/// Configuration parameters defining the connection and run profile for executing a FortiADC deployment.
/// </summary>
public sealed record FortiAdcDeploymentConfig
{
    /// <summary>Target FortiADC IP address or fully qualified hostname.</summary>
    public required string Host { get; init; }

    /// <summary>Target TCP port. Defaults to standard HTTPS port 443.</summary>
    public int Port { get; init; } = 443;

    /// <summary>Authentication username assigned with certificate administration privileges.</summary>
    public required string Username { get; init; }

    /// <summary>DPAPI-protected password.</summary>
    public string? EncryptedPassword { get; init; }

    /// <summary>
    /// Template pattern defining how imported certificate resources are named on the FortiADC.
    /// Supports tokens such as {basename} and {NotAfter:yyyyMMdd}.
    /// </summary>
    public string IdentifierTemplate { get; init; } = "{basename}-{NotAfter:yyyyMMdd}";

    /// <summary>Optional alias for the certificate identifier.</summary>
    public string? IdentifierAlias { get; init; }

    /// <summary>When true, the management certificate is updated as well.</summary>
    public bool UpdateManagementCert { get; init; }

    /// <summary>List containing mapping definitions between target groups and their expected certificates.</summary>
    public List<FortiAdcSelectedCertGroup> SelectedCertificateGroups { get; init; } = new();

    /// <summary>Toggles skipping TLS certificate validation during HTTPS connections.</summary>
    public bool SkipTlsVerification { get; init; } = false;

    /// <summary>Operation execution timeout limit in seconds.</summary>
    public int TimeoutSeconds { get; init; } = 60;
}
