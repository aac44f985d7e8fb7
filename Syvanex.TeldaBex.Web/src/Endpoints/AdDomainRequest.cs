/*
 * Holds one directory domain's connection, bind credentials, sync and outage settings; only the
 * five string fields are non-nullable, and the others may be omitted.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record AdDomainRequest(
    string Name,
    string LdapHost,
    int? LdapPort,
    bool? UseSsl,
    bool? SkipTlsVerification,
    string BaseDn,
    string BindDn,
    string BindPassword,
    int? TimeoutSeconds,
    int? AdSyncIntervalSeconds,
    bool? IsEnabled,
    bool? RevokeOnAdDisable,
    bool? SuspendCertsOnAdOutage,
    int? AdOutageToleranceHours);
