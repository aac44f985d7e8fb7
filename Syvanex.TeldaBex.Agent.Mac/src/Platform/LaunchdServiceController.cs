/*
 * Controls the agent's own system LaunchDaemon through launchctl in the system domain. It can
 * enable or disable autostart at boot, or boot the daemon out and delete its plist file. Each
 * method runs one launchctl command and logs the result; a failed command is reported in the log
 * rather than thrown.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Platform;

/// <summary>
/// Manages the agent's own LaunchDaemon (<c>com.syvanex.teldabex.agent</c>) via
/// <c>launchctl</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class LaunchdServiceController : IServiceController
{
    /// <summary>
    /// Combined as "system/&lt;label&gt;", this is the service target that every launchctl call
    /// here uses.
    /// </summary>
    private const string Label = "com.syvanex.teldabex.agent";
    private const string PlistPath = "/Library/LaunchDaemons/com.syvanex.teldabex.agent.plist";

    private readonly IProcessRunner _runner;
    private readonly ILogger<LaunchdServiceController> _logger;

    public LaunchdServiceController(IProcessRunner runner, ILogger<LaunchdServiceController> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public async Task DisableAutostartAsync(CancellationToken ct = default)
    {
        // disable only records that the service must not load; it does not stop an instance that
        // is already running.
        var r = await _runner.RunAsync("/bin/launchctl", new[] { "disable", $"system/{Label}" }, ct: ct);
        if (r.Success)
        {
            _logger.LogInformation("launchd daemon '{Label}' disabled (will not start on boot).", Label);
        }
        else
        {
            _logger.LogError("launchctl disable system/{Label} failed (exit {Exit}): {Err}",
                Label, r.ExitCode, r.StdErr.Trim());
        }
    }

    /// <summary>Re-enables autostart.</summary>
    public async Task EnableAutostartAsync(CancellationToken ct = default)
    {
        var r = await _runner.RunAsync("/bin/launchctl", new[] { "enable", $"system/{Label}" }, ct: ct);
        if (r.Success)
        {
            _logger.LogInformation("launchd daemon '{Label}' enabled (will start on boot).", Label);
        }
        else
        {
            _logger.LogError("launchctl enable system/{Label} failed (exit {Exit}): {Err}",
                Label, r.ExitCode, r.StdErr.Trim());
        }
    }

    public async Task StopAndUninstallAsync(CancellationToken ct = default)
    {
        // bootout stops and unloads the service. A failure, such as the service not being loaded,
        // is only a warning, so the plist is still removed.
        var r = await _runner.RunAsync("/bin/launchctl", new[] { "bootout", $"system/{Label}" }, ct: ct);
        if (!r.Success)
        {
            _logger.LogWarning(
                "launchctl bootout system/{Label} failed (exit {Exit}): {Err} (non-fatal).",
                Label, r.ExitCode, r.StdErr.Trim());
        }

        try
        {
            if (File.Exists(PlistPath))
            {
                // Without the plist, launchd has nothing to load this daemon from at the next
                // boot.
                File.Delete(PlistPath);
                _logger.LogInformation("Removed LaunchDaemon plist at {Path}.", PlistPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove LaunchDaemon plist at {Path}.", PlistPath);
        }
    }
}
