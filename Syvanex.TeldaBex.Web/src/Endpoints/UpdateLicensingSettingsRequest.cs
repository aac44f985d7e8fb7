/*
 * Immutable positional record holding the four licensing heartbeat settings a save carries.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record UpdateLicensingSettingsRequest(
    bool Enabled, string ServerUrl, bool AllowUntrustedTls, int HeartbeatIntervalHours);
