/*
 * Controls the agent's own Windows service through sc.exe: autostart off or on, or stop and
 * delete. A failed command is logged, not thrown.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Windows.Platform;

/// <summary>Manages the agent's own service (<see cref="Program.ServiceName"/>) via <c>sc.exe</c>.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceController : IServiceController
{
    private static readonly string Sc = Path.Combine(Environment.SystemDirectory, "sc.exe");

    private readonly IProcessRunner _runner;
    private readonly ILogger<WindowsServiceController> _logger;

    public WindowsServiceController(IProcessRunner runner, ILogger<WindowsServiceController> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public Task DisableAutostartAsync(CancellationToken ct = default) => RunAsync(ct, "config", Program.ServiceName, "start=", "disabled");

    public Task EnableAutostartAsync(CancellationToken ct = default) => RunAsync(ct, "config", Program.ServiceName, "start=", "auto");

    public async Task StopAndUninstallAsync(CancellationToken ct = default)
    {
        // Deleting first only marks the service for deletion; the stop that follows ends this
        // process, after which the SCM removes the service.
        await RunAsync(ct, "delete", Program.ServiceName);
        await RunAsync(ct, "stop", Program.ServiceName);
    }

    private async Task RunAsync(CancellationToken ct, params string[] args)
    {
        var r = await _runner.RunAsync(Sc, args, ct: ct);
        if (r.Success)
        {
            _logger.LogInformation("sc {Args} succeeded.", string.Join(' ', args));
        }
        else
        {
            _logger.LogError("sc {Args} failed (exit {Exit}): {Err}", string.Join(' ', args), r.ExitCode, (r.StdOut + r.StdErr).Trim());
        }
    }
}
