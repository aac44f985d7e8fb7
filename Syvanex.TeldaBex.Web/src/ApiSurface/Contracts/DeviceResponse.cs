/*
 * Device record returned to callers, in which the heartbeat and enrollment timestamps may be
 * absent.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record DeviceResponse(
    Guid Id,
    string Fqdn,
    string Platform,
    string OsVersion,
    string HardwareUuid,
    string Domain,
    DateTime RegisteredAt,
    DateTime? LastHeartbeatAt,
    DateTime? LastEnrollmentAt,
    bool IsActive,
    bool IsDecommissioned);
