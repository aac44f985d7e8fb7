namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// A single structured event destined for the syslog stream (see
/// <c>SyslogSettings</c>).
/// </summary>
public sealed record SyslogEvent(
    /// <summary>Timestamp of the event.</summary>
    DateTimeOffset Timestamp,
    /// <summary>Severity bucket for log filtering downstream.</summary>
    SyslogSeverity Severity,
    /// <summary>The stream the event belongs to.</summary>
    SyslogStream Stream,
    /// <summary>Canonical `MsgID` for SIEM-side rule routing.</summary>
    string MsgId,
    /// <summary>Human-readable summary of the event.</summary>
    string Message,
    /// <summary>
    /// Optional structured data fields.
    /// </summary>
    IReadOnlyList<KeyValuePair<string, string>>? StructuredData = null);
