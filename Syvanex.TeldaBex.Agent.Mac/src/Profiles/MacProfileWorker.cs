/*
 * Keeps an announced macOS profile installed by downloading it, writing it to a staging directory
 * and opening it in the logged-in console user's session so they can approve it. Each tick reads
 * the wanted profile from the current settings. When none is announced, or it is already
 * installed, the tick clears the stored prompt state and the staged files. Prompts are throttled
 * by a stored record of UUID, last prompt time and prompt count, checked against the reminder
 * policy, and the count restarts when the announced UUID changes. The run loop waits an initial
 * delay and then ticks at least 15 seconds apart, logging failures and retrying until cancelled.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;
using Syvanex.TeldaBex.Core.Services.Apple;

namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>
/// Keeps the macOS profile that enrolls this device into centrally managed Wi-Fi identity
/// installed. The server announces the profile on the heartbeat. This worker stages it and asks
/// the logged-in user to install it.
/// </summary>
public sealed class MacProfileWorker : BackgroundService
{
    private readonly IAgentSettingsProvider _settings;
    private readonly ITeldaBexClient _client;
    private readonly IDeviceIdStore _deviceIds;
    private readonly IProcessRunner _runner;
    private readonly IMacProfileStateStore _state;
    private readonly MacProfileOptions _options;
    private readonly ILogger<MacProfileWorker> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// UUID last logged as installed, so the "installed and current" message is written once per
    /// UUID instead of on every tick. It is reset to null whenever the profile is found missing.
    /// </summary>
    private string? _loggedInstalledUuid;

    public MacProfileWorker(
        IAgentSettingsProvider settings,
        ITeldaBexClient client,
        IDeviceIdStore deviceIds,
        IProcessRunner runner,
        IMacProfileStateStore state,
        IOptions<MacProfileOptions> options,
        ILogger<MacProfileWorker> logger,
        TimeProvider? time = null)
    {
        _settings = settings;
        _client = client;
        _deviceIds = deviceIds;
        _runner = runner;
        _state = state;
        _options = options.Value;
        _logger = logger;
        // A caller can supply its own clock; otherwise the system clock is used for prompt
        // timestamps.
        _time = time ?? TimeProvider.System;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("MacProfileWorker disabled via configuration; exiting.");
            return;
        }

        // ContinueWith swallows the cancellation of the initial delay, so a stop during it does
        // not throw. The loop condition then sees the cancelled token and exits. A negative
        // InitialDelaySeconds is clamped to 0.
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _options.InitialDelaySeconds)), ct)
            .ContinueWith(_ => { }, CancellationToken.None);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only a cancellation of this worker's own token ends the loop. Any other
                // exception, including an OperationCanceledException from elsewhere, is logged and
                // retried after the interval.
                await TickAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "macOS profile check failed; will retry.");
            }

            try
            {
                // The interval has a floor of 15 seconds. For example, IntervalSeconds of 5 still
                // gives 15-second waits.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(15, _options.IntervalSeconds)), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal async Task TickAsync(CancellationToken ct)
    {
        // A null announcement means the server no longer asks for a profile, so any leftover
        // prompt state and staged files are removed.
        var wanted = _settings.Current.MacProfile;
        if (wanted is null)
        {
            await ForgetAsync(ct);
            return;
        }

        // The announced profile is already installed and current: done, stop asking.
        var installed = await InstalledProfileReader.ReadAsync(_runner, ct);
        // Both identifier and UUID must match, ignoring case. An installed profile with the same
        // identifier but an older UUID counts as not installed, so a new revision starts prompting
        // again.
        if (installed.Any(p =>
                string.Equals(p.Identifier, wanted.Identifier, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Uuid, wanted.Uuid, StringComparison.OrdinalIgnoreCase)))
        {
            if (!string.Equals(_loggedInstalledUuid, wanted.Uuid, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation(
                    "macOS profile '{Identifier}' ({Uuid}) is installed and current.", wanted.Identifier, wanted.Uuid);
                _loggedInstalledUuid = wanted.Uuid;
            }
            // Forgetting on every installed tick clears the prompt count, so a later revision
            // starts from a fresh count.
            await ForgetAsync(ct);
            return;
        }
        _loggedInstalledUuid = null;

        // Prompt only as often as the reminder policy allows.
        var state = await _state.ReadAsync(ct);
        var now = _time.GetUtcNow();
        // When the policy declines, the tick ends without touching the stored state, so the last
        // prompt time and count stay as they were.
        if (!MacProfilePromptPolicy.ShouldPrompt(
                state, wanted.Uuid, now, TimeSpan.FromHours(_options.ReminderHours), _options.MaxReminders))
        {
            return;
        }

        // With nobody at the console the tick returns before any state is written, so no reminder
        // is used up.
        var user = await ConsoleUserResolver.ResolveAsync(_runner, ct);
        if (user is null)
        {
            _logger.LogDebug("macOS profile '{Identifier}' is waiting for someone to log in at the console.",
                wanted.Identifier);
            return;
        }

        // The pattern matches when the store returns null. Without a device id the profile cannot
        // be requested, so the tick ends quietly.
        if (await _deviceIds.ReadAsync(ct) is not { } deviceId)
        {
            return;
        }

        var xml = await _client.GetMacProfileAsync(deviceId, ct);
        if (xml is null)
        {
            return; // transient fetch failure; next tick tries again
        }

        // The announcement can have moved on between heartbeat and download. Refuse anything that
        // is no longer the profile that was announced.
        var fetchedUuid = MobileConfigBuilder.ReadProfileUuid(xml);
        // An unreadable profile gives a null UUID, which never equals the announced one, so it is
        // refused the same way.
        if (!string.Equals(fetchedUuid, wanted.Uuid, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation(
                "macOS profile changed between heartbeat and download (announced {Announced}, fetched {Fetched}); will retry.",
                wanted.Uuid, fetchedUuid ?? "unreadable");
            return;
        }

        // The staged file name comes from the identifier, so each prompt overwrites the same file
        // for that profile.
        var staged = Stage(wanted.Identifier, xml);

        // Hand the file to the logged-in user. This daemon runs as root without a GUI context;
        // `asuser ... sudo -u` reaches the user's session from a system LaunchDaemon.
        var opened = await _runner.RunAsync(
            "/bin/launchctl",
            ["asuser", user.Uid.ToString(), "/usr/bin/sudo", "-u", user.Name, "/usr/bin/open", staged],
            ct: ct);
        // On failure the prompt state is not written, so the next allowed tick tries again without
        // counting this attempt.
        if (!opened.Success)
        {
            _logger.LogWarning("Could not open the staged macOS profile for {User} (exit {Exit}): {Err}",
                user.Name, opened.ExitCode, opened.StdErr.Trim());
            return;
        }

        // The count continues only when the stored state is for the same UUID. For example, stored
        // UUID A with count 2 and wanted A gives 3, while wanted B gives 1.
        var promptCount = (state is not null
                           && string.Equals(state.Uuid, wanted.Uuid, StringComparison.OrdinalIgnoreCase)
                               ? state.PromptCount
                               : 0) + 1;
        // The prompt is recorded only after the file was opened, with the current time as the last
        // prompt time.
        await _state.WriteAsync(
            new MacProfilePromptState(wanted.Identifier, wanted.Uuid, now, promptCount), ct);

        _logger.LogInformation(
            "Staged macOS profile '{Identifier}' and asked {User} to approve it (request {Count}). A local administrator must click Install in System Settings → General → Device Management.",
            wanted.Identifier, user.Name, promptCount);
    }

    /// <summary>
    /// Writes the profile into the staging directory and makes it readable by the logged-in user.
    /// </summary>
    private string Stage(string identifier, string xml)
    {
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(_options.StagingDirectory);
        var path = Path.Combine(_options.StagingDirectory, SafeFileName(identifier) + ".mobileconfig");
        File.WriteAllText(path, xml);
        // SetUnixFileMode is not supported on Windows, so the mode changes are skipped there.
        if (!OperatingSystem.IsWindows())
        {
            // The daemon creates these entries, so the user's open process needs the directory at
            // 0755 to traverse it and the file at 0644 to read it.
            File.SetUnixFileMode(
                _options.StagingDirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            File.SetUnixFileMode(
                path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }
        return path;
    }

    /// <summary>
    /// Removes the staged file and the remembered prompt. Called once the profile is installed,
    /// or when the server announces nothing any more.
    /// </summary>
    private async Task ForgetAsync(CancellationToken ct)
    {
        // Clearing the state is outside the try, so its failure reaches the run loop's catch.
        // Deleting staged files is best-effort and only logged at debug level.
        await _state.ClearAsync(ct);
        try
        {
            if (Directory.Exists(_options.StagingDirectory))
            {
                // Every .mobileconfig in the staging directory is removed, not only the one for
                // the current identifier.
                foreach (var stale in Directory.EnumerateFiles(_options.StagingDirectory, "*.mobileconfig"))
                {
                    File.Delete(stale);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not clear the staged profile.");
        }
    }

    /// <summary>
    /// Any character other than an ASCII letter, a digit, '-', '.' or '_' becomes '_'. For example,
    /// "corp/wifi profile" becomes "corp_wifi_profile", and non-ASCII letters are replaced as well.
    /// </summary>
    private static string SafeFileName(string identifier) =>
        new(identifier.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
}
