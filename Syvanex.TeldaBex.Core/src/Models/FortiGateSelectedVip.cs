namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Represents a unique FortiGate Virtual IP (VIP) that is expected to present a specific TLS certificate.
/// </summary>
public sealed record FortiGateSelectedVip
{
    /// <summary>The formal name of the Virtual IP object on the FortiGate device.</summary>
    public required string Name { get; init; }

    /// <summary>The external (Internet-facing) IP address mapped from the Virtual IP object.</summary>
    public string ExtIp { get; init; }

    /// <summary>The external port mapping from the Virtual IP object.</summary>
    public string ExtPort { get; init; }

    /// <summary>The target certificate that this specific Virtual IP is expected to serve over external-facing endpoints.</summary>
    public string ExpectedCertificate { get; init; }

    /// <summary>Optional Virtual Domain (VDOM) specifier.</summary>
    public string Vdom { get; init; }
}
