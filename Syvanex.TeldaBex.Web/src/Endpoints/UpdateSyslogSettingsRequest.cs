namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for <c>PUT /api/v1/integration-settings/syslog</c>. Every
/// field is optional so a partial update (e.g. just toggling the audit
/// feed) leaves the rest of the row untouched.
/// </summary>
/// <param name="ForwardAuditLog">Whether the audit log should be forwarded to this destination.</param>
/// <param name="AuditFacility">Syslog facility for AUDIT records.</param>
/// <param name="ForwardServerLog">Whether the runtime server log should be forwarded to this destination.</param>
/// <param name="ServerLogMinimumLevel">Minimum severity to forward: Debug | Information | Warning | Error | Fatal.</param>
/// <param name="ServerLogFacility">Syslog facility for SERVER records.</param>
/// <param name="TlsCaCertificatePem">PEM-encoded CA chain trusted when <paramref name="Transport"/> is <c>tls</c>.</param>
internal sealed record UpdateSyslogSettingsRequest(
    bool? Enabled,
    string? Host,
    int? Port,
    string? Transport,
    string? Format,
    string? TcpFraming,
    bool? JsonIncludePriHeader,
    string? AppName,
    string? HostnameOverride,
    string? StructuredDataId,
    bool? ForwardAuditLog,
    int? AuditFacility,
    bool? ForwardServerLog,
    string? ServerLogMinimumLevel,
    int? ServerLogFacility,
    string? TlsCaCertificatePem,
    bool? TlsAllowUntrusted);
