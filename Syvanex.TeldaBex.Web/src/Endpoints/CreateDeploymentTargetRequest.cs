using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for creating a new deployment target.
/// </summary>
/// <param name="CertId">Optional issued certificate identifier, looked up before it is bound.</param>
/// <param name="InternalCertId">Optional issued certificate identifier, bound as given; wins over CertId.</param>
/// <param name="Name">Friendly name for the target.</param>
/// <param name="Type">Target type key.</param>
/// <param name="ConfigJson">JSON configuration payload for the target type.</param>
/// <param name="IsEnabled">Indicates whether the target is enabled.</param>
/// <param name="RemoveOldCertFromStore">Whether to remove the previous certificate from the store after deployment.</param>
/// <param name="CredentialId">Optional credential identifier.</param>
/// <param name="Schedule">Optional schedule definition for scheduled runs.</param>
/// <param name="LastDiscoveryJson">Optional cached discovery JSON captured at creation.</param>
internal sealed record CreateDeploymentTargetRequest(
    Guid? CertId,
    Guid? InternalCertId,
    string Name,
    string Type,
    string ConfigJson,
    bool IsEnabled = true,
    bool RemoveOldCertFromStore = false,
    Guid? CredentialId = null,
    DeploymentScheduleRequest? Schedule = null,
    string? LastDiscoveryJson = null);
