/*
 * Registration payload from an endpoint agent, in which only Fqdn must be supplied.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record RegisterDeviceRequest
{
    public required string Fqdn { get; init; }
    public string Platform { get; init; }
    public string OsVersion { get; init; }
    public string HardwareUuid { get; init; }
    public string Domain { get; init; }
}
