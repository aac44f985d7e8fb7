using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for updating an existing deployment target; a null field leaves the stored
/// value alone.
/// </summary>
/// <param name="Name">Friendly name for the target.</param>
/// <param name="Type">Target type key.</param>
/// <param name="ConfigJson">JSON configuration payload for the target type.</param>
/// <param name="IsEnabled">Indicates whether the target is enabled.</param>
/// <param name="RemoveOldCertFromStore">Whether to remove the previous certificate from the store after deployment.</param>
/// <param name="PublicCertId">Optional public certificate identifier (as text).</param>
/// <param name="InternalCertId">Optional issued certificate identifier; wins over PublicCertId.</param>
/// <param name="CredentialId">Optional credential identifier.</param>
/// <param name="ClearCredentialId">True to explicitly clear credential association.</param>
/// <param name="Schedule">Optional schedule definition for scheduled runs.</param>
/// <param name="LastDiscoveryJson">Optional cached discovery JSON update.</param>
internal sealed record UpdateDeploymentTargetRequest(
    string? Name,
    string? Type,
    string? ConfigJson,
    bool? IsEnabled,
    bool? RemoveOldCertFromStore,
    string? PublicCertId,
    Guid? InternalCertId,
    Guid? CredentialId = null,
    bool? ClearCredentialId = null,
    DeploymentScheduleRequest? Schedule = null,
    string? LastDiscoveryJson = null);
