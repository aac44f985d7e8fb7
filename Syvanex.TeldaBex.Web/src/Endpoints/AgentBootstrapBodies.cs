/*
 * Immutable positional records describing the request bodies device agents send; parameters given
 * defaults may be left out by the caller.
 */
using Syvanex.TeldaBex.Core;

namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record AgentBootstrapBody(
    string CsrPem,
    string Fqdn,
    string HardwareUuid,
    string Platform,
    string OsVersion,
    string Domain,
    bool? IsServerOs = null);

internal sealed record RegisterDeviceBody(
    string Fqdn,
    string HardwareUuid,
    string Platform,
    string OsVersion,
    string Domain,
    string AgentVersion,
    bool? IsServerOs = null);

/// <summary>
/// Fqdn and IsServerOs default to null, so a check-in can leave them out.
/// </summary>
internal sealed record HeartbeatBody(
    string AgentVersion,
    string Platform,
    string OsVersion,
    string Domain,
    string? Fqdn = null,
    bool? IsServerOs = null);

/// <summary>
/// DeviceId is nullable, so an enrollment need not name a device.
/// </summary>
internal sealed record EnrollBody(
    string CsrPem,
    Guid TemplateId,
    Guid? DeviceId,
    Dictionary<string, string> Metadata);
