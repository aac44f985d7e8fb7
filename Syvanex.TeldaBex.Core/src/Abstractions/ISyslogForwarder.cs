/*
 * Forwards audit events and server log lines to syslog. Callers check AuditEnabled or
 * WantsServerLog, then call Enqueue, which returns at once while a background worker delivers over
 * the shared connection. New settings take effect through ReloadAsync. Example: with
 * MinLogSeverity Warning (4), Error (3) is forwarded and Notice (5) is not.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Activity-log forwarding — a singleton that owns the shared TCP/TLS
/// socket, a bounded channel, and the retry worker.
/// </summary>
public interface ISyslogForwarder
{
    /// <summary>
    /// <c>false</c> until a saved/effective <see cref="SyslogSettings"/> exists
    /// and has <see cref="SyslogSettings.AuditEnabled"/> set; every mutation/
    /// login call site checks this before building a <see cref="SyslogEvent"/>.
    /// </summary>
    bool AuditEnabled { get; }

    /// <summary>
    /// <c>true</c> when <paramref name="severity"/> meets the configured
    /// <see cref="SyslogSettings.MinLogSeverity"/> threshold — lower enum value
    /// is more severe. <c>false</c> with no settings row (no forwarding).
    /// </summary>
    bool WantsServerLog(SyslogSeverity severity);

    /// <summary>
    /// Fire-and-forget: serializes <paramref name="evt"/> and enqueues it for
    /// delivery.
    /// </summary>
    void Enqueue(SyslogEvent evt);

    /// <summary>
    /// (Re)loads saved settings; if forwarding is disabled or not yet configured,
    /// drains/stops the worker without attempting a connection.
    /// </summary>
    Task ReloadAsync(CancellationToken ct = default);

    /// <summary>
    /// Synchronous status snapshot, read without awaiting the worker.
    /// </summary>
    SyslogForwarderStatus GetStatus();

    /// <summary>
    /// Sends a one-off test event using <paramref name="settings"/> (or the currently
    /// saved settings when <c>null</c>).
    /// </summary>
    Task<SyslogTestResult> SendTestAsync(SyslogSettings? settings = null, CancellationToken ct = default);
}
