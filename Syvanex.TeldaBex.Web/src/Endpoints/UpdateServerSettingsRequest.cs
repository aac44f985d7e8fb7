/*
 * Holds new server ports, the TLS certificate source and HSTS settings; every field is
 * non-nullable.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record UpdateServerSettingsRequest(
    int HttpPort,
    int HttpsPort,
    string TlsCertSource,
    bool HstsEnabled,
    int HstsMaxAgeDays);
