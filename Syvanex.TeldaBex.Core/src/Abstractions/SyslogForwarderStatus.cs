namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>Live state snapshot of the syslog forwarder.</summary>
public sealed record SyslogForwarderStatus(
    bool Enabled,
    string? Endpoint,
    int Queued,
    long Sent,
    long Dropped,
    long Failed,
    DateTime? LastSentAt,
    DateTime? LastErrorAt,
    string? LastError);

/// <summary>Outcome of a syslog connection test.</summary>
public sealed record SyslogTestResult(bool Success, string Message);
