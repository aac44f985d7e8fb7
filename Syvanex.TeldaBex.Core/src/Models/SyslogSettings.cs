/*
 * Holds the outbound syslog and webhook settings as plain option objects. SyslogSettings is marked
 * NotMapped, so Entity Framework leaves it out of the database model. WebhookSettings groups a
 * list of destinations, each with its own Id, name, URL, enabled flag and optional secret. All
 * defaults come from property initializers, so a newly built instance already has a port, app
 * name, SD-ID and facility values, and Host is the main field left unset.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

[NotMapped]
public sealed class SyslogSettings
{
    /// <summary>
    /// Starts false, so a default instance has syslog forwarding switched off until this is set.
    /// </summary>
    public bool Enabled { get; set; }
    public string? Host { get; set; }
    /// <summary>
    /// Defaults to the standard syslog port 514 whatever Transport is chosen, so a TCP or TLS
    /// listener on another port must be set explicitly.
    /// </summary>
    public int Port { get; set; } = 514;
    /// <summary>
    /// Transport, Format and TcpFraming have no initializer, so each starts at its enum's
    /// zero-valued member.
    /// </summary>
    public SyslogTransport Transport { get; set; }
    public SyslogFormat Format { get; set; }
    public SyslogTcpFraming TcpFraming { get; set; }
    /// <summary>
    /// Under RFC 5424 the PRI value is facility × 8 + severity; for example, ServerLogFacility 16
    /// with a Warning (severity 4) message gives &lt;132&gt;.
    /// </summary>
    public bool JsonIncludePriHeader { get; set; } = true;
    public string AppName { get; set; } = "teldabex";

    /// <summary>
    /// Optional override for the syslog HOSTNAME field. When set, replaces the
    /// auto-detected machine name in every outbound message — header HOSTNAME in
    /// both JSON and RFC 5424 payloads.
    /// </summary>
    public string? HostnameOverride { get; set; }

    /// <summary>
    /// Enterprise Private Number used as the structured-data SD-ID suffix per RFC 5424
    /// §7.2.2 (<c>id@enterpriseNumber</c>). The default is <c>teldabex@32473</c>.
    /// </summary>
    public string StructuredDataId { get; set; } = "teldabex@32473";

    /// <summary>
    /// Forwards every AuditEntry as a syslog message in addition to the
    /// dedicated audit_log table. Useful for SIEM / log-aggregation pipelines
    /// that want a single ingestion path. When true, the audit message uses
    /// <see cref="AuditFacility"/>.
    /// </summary>
    public bool ForwardAuditLog { get; set; } = true;

    /// <summary>Facility for forwarded audit entries. Default 13.</summary>
    public int AuditFacility { get; set; } = 13;

    /// <summary>
    /// Forwards server log messages to the syslog destination.
    /// Default <c>false</c> because it can produce a high volume on busy
    /// instances; opt in if you want the full error stream.
    /// </summary>
    public bool ForwardServerLog { get; set; }

    /// <summary>
    /// Minimum severity for server-log forwarding. Accepts the standard
    /// <c>Microsoft.Extensions.Logging.LogLevel</c> names
    /// (Trace, Debug, Information, Warning, Error, Critical).
    /// Effective only when <see cref="ForwardServerLog"/> is true.
    /// Default <c>Warning</c>.
    /// </summary>
    public string ServerLogMinimumLevel { get; set; } = "Warning";

    /// <summary>
    /// Outbound facility for forwarded server logs. Defaults to 16 (local0).
    /// </summary>
    public int ServerLogFacility { get; set; } = 16;

    /// <summary>
    /// Optional PEM-encoded CA certificate (or full chain) used to validate the
    /// syslog server's certificate when <see cref="Transport"/> is
    /// <see cref="SyslogTransport.TcpTls"/>. Leave empty to fall back to the host's
    /// built-in trust roots.
    /// </summary>
    public string? TlsCaCertificatePem { get; set; }

    /// <summary>
    /// Skip server-certificate validation under TLS. Intended ONLY for staging /
    /// internal SIEMs running self-signed certs. Default false.
    /// </summary>
    public bool TlsAllowUntrusted { get; set; }
}

public sealed class WebhookSettings
{
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate or add destinations
    /// without a null check.
    /// </summary>
    public List<WebhookDestination> Destinations { get; set; } = [];
}

public sealed class WebhookDestination
{
    /// <summary>
    /// A new random Id is created for each new destination; the setter is public, so a stored Id
    /// can overwrite it when the object is loaded.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// New destinations start enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Null when no secret is configured for this destination.
    /// </summary>
    public string? Secret { get; set; }
}
