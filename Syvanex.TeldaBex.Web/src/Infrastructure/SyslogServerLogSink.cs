/*
 * Feeds the server's own log events to syslog. The sink is built with the logger, before the DI
 * container exists, so it reaches the forwarder through SyslogSinkBridge and does nothing while the
 * bridge is empty or the forwarder does not want the event's severity. The forwarder's own events
 * are left out so a failing collector cannot feed its errors back into the queue.
 */
using Serilog.Core;
using Serilog.Events;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services.Syslog;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Serilog sink that enqueues server-log events on the syslog forwarder (stream ServerLog).
/// </summary>
public sealed class SyslogServerLogSink(SyslogSinkBridge bridge) : ILogEventSink
{
    private static readonly string ForwarderSource = typeof(SyslogForwarder).FullName!;

    public void Emit(LogEvent logEvent)
    {
        var forwarder = bridge.Forwarder;
        var severity = logEvent.Level switch
        {
            LogEventLevel.Fatal => SyslogSeverity.Critical,
            LogEventLevel.Error => SyslogSeverity.Error,
            LogEventLevel.Warning => SyslogSeverity.Warning,
            LogEventLevel.Information => SyslogSeverity.Informational,
            _ => SyslogSeverity.Debug,
        };
        if (forwarder is null || !forwarder.WantsServerLog(severity)) return;

        var source = logEvent.Properties.TryGetValue("SourceContext", out var sc) && sc is ScalarValue { Value: string s } ? s : "Server";
        if (source == ForwarderSource) return;

        var message = logEvent.RenderMessage();
        if (logEvent.Exception is not null) message += " " + logEvent.Exception;
        forwarder.Enqueue(new SyslogEvent(logEvent.Timestamp, severity, SyslogStream.ServerLog, source, message));
    }
}
