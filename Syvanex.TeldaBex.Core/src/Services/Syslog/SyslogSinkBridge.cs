using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services.Syslog;

/// <summary>
/// Singleton holding the forwarder once the host has built its DI container  the custom Serilog sink resolves the forwarder through this at log time
/// (sinks are built before DI exists). Null until wired, in which case the sink no-ops.
/// </summary>
public sealed class SyslogSinkBridge
{
    /// <summary>The ready forwarder, or <see langword="null"/> before startup wiring / when unregistered.</summary>
    public ISyslogForwarder? Forwarder { get; set; }
}
