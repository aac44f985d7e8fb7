/*
 * The calls made to the license server: activate, heartbeat and deactivate. LicenseGateClient
 * implements them over HTTP.
 */
namespace Syvanex.TeldaBex.Web.Licensing;

/// <summary>Client for the license server's activation endpoints.</summary>
public interface ILicenseServerClient
{
    Task<CallHomeResult> ActivateAsync(string licenseKey, string siteId, string instanceId, CancellationToken ct = default);
    Task<CallHomeResult> HeartbeatAsync(string licenseId, string siteId, string activationId, string instanceId, CancellationToken ct = default);
    Task<bool> DeactivateAsync(string licenseId, string siteId, string activationId, CancellationToken ct = default);
}
