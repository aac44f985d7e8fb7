/*
 * Runs a repeating loop that, after an optional start delay, looks up the machine's registered
 * device ID and posts a heartbeat for the user device to the server. A heartbeat response can
 * carry new agent settings, which go into the shared settings provider, and a pending command,
 * which is handled here. The loop reads the settings provider back to size each wait. Only
 * ClearAndReenroll acts, by clearing the shared user enrollment state store; other commands are
 * logged and dropped. Tick failures are logged, and the loop continues until the host cancels it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.State;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

/// <summary>
/// Background service that sends a heartbeat to the server on behalf of the user
/// certificate device.
/// <para>
/// Each tick looks up the machine agent's device ID and uses it with
/// <see cref="IUserAgentClient.SendHeartbeatAsync"/> to record a "last seen" timestamp for
/// the user device on the server.
/// </para>
/// <para>
/// The server-reported heartbeat interval is stored in <see cref="IUserAgentSettingsProvider"/>
/// and respected on the next tick.
/// </para>
/// </summary>
public sealed class UserHeartbeatWorker : BackgroundService
{
    private readonly IUserAgentClient _client;
    private readonly IDeviceIdLookup _deviceIdLookup;
    private readonly IUserEnrollmentStateStore _enrollmentStore;
    private readonly IUserAgentSettingsProvider _settings;
    private readonly UserHeartbeatOptions _localOptions;
    private readonly ILogger<UserHeartbeatWorker> _logger;

    public UserHeartbeatWorker(
        IUserAgentClient client,
        IDeviceIdLookup deviceIdLookup,
        IUserEnrollmentStateStore enrollmentStore,
        IUserAgentSettingsProvider settings,
        IOptions<UserAgentOptions> options,
        ILogger<UserHeartbeatWorker> logger)
    {
        _client = client;
        _deviceIdLookup = deviceIdLookup;
        _enrollmentStore = enrollmentStore;
        _settings = settings;
        // Local options are read once here; only the heartbeat interval can change later, through
        // the settings provider.
        _localOptions = options.Value.Heartbeat;
        _logger = logger;
    }

    /// <inheritdoc/>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // A negative configured delay is clamped to zero, so -5 becomes 0s and the wait below is
        // skipped.
        var initialDelay = TimeSpan.FromSeconds(Math.Max(0, _localOptions.InitialDelaySeconds));
        _logger.LogInformation(
            "UserHeartbeatWorker starting: initialDelay={InitialDelay}s.",
            initialDelay.TotalSeconds);

        try
        {
            if (initialDelay > TimeSpan.Zero)
                await Task.Delay(initialDelay, ct);

            while (!ct.IsCancellationRequested)
            {
                // Read on every pass so that an interval from a server response takes effect.
                // Because it is read before the tick, a value applied during this tick first sizes
                // the next pass's wait.
                var intervalSeconds = _settings.Current.HeartbeatIntervalSeconds;
                // Enforces a 30 second floor: a setting of 10 gives 30s, and 120 gives 120s.
                var interval = TimeSpan.FromSeconds(Math.Max(30, intervalSeconds));

                try
                {
                    await TickAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the host token ends the loop. An
                    // OperationCanceledException from any other source falls to the general catch,
                    // is logged and is retried.
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "UserHeartbeatWorker tick failed; will retry in {Interval}s.", interval.TotalSeconds);
                }

                // The continuation absorbs the cancellation exception from the delay, so stopping
                // during the wait leaves through the check below instead of throwing.
                await Task.Delay(interval, ct).ContinueWith(_ => { }, CancellationToken.None);
                if (ct.IsCancellationRequested)
                    break;
            }
        }
        finally
        {
            _logger.LogInformation("UserHeartbeatWorker stopping.");
        }
    }

    /// <summary>
    /// Posts a user-agent heartbeat to the server using the machine agent's device ID.
    /// Exposed as <c>internal</c> so unit tests can drive heartbeat logic without
    /// spinning up the background loop.
    /// </summary>
    internal async Task TickAsync(CancellationToken ct)
    {
        var deviceId = await _deviceIdLookup.GetDeviceIdAsync(ct);
        // Until a device ID is available, every tick returns without contacting the server.
        if (deviceId is null)
        {
            _logger.LogDebug("UserHeartbeatWorker: machine device id not yet available; skipping tick.");
            return;
        }

        // The second argument is null on every heartbeat.
        var result = await _client.SendHeartbeatAsync(deviceId.Value, null, ct);

        switch (result.Status)
        {
            case HeartbeatStatus.Ok:
                _logger.LogDebug("User-agent heartbeat OK for {DeviceId}.", deviceId);
                if (result.AgentSettings is not null)
                {
                    // Applied before any command runs, and picked up by the loop's next interval
                    // read.
                    _settings.Apply(result.AgentSettings);
                    _logger.LogDebug(
                        "User-agent settings updated from server: userTemplateId={TemplateId}, heartbeatInterval={Hi}s.",
                        result.AgentSettings.UserTemplateId,
                        result.AgentSettings.HeartbeatIntervalSeconds);
                }
                // Null, empty and the exact string None all mean no command; the match is
                // case-sensitive.
                if (result.PendingCommand is not null and not "None" and not "")
                {
                    await ExecuteCommandAsync(result.PendingCommand, ct);
                }
                break;

            // Not raised as an error: the tick completes normally and the next tick retries at the
            // usual interval.
            case HeartbeatStatus.DeviceNotFound:
                _logger.LogWarning(
                    "User-agent heartbeat for {DeviceId} returned 404 — machine agent may not yet have registered this device.",
                    deviceId);
                break;

            // Transient failures, and any status not listed, end the tick with no log entry.
            case HeartbeatStatus.TransientFailure:
                break;
        }
    }

    /// <summary>
    /// Applies a server-issued command received in the heartbeat response.
    /// Exposed as <c>internal</c> so tests can exercise the dispatch logic directly.
    /// </summary>
    internal async Task ExecuteCommandAsync(string command, CancellationToken ct)
    {
        _logger.LogInformation("UserHeartbeatWorker executing server command '{Command}'.", command);

        // Exact, case-sensitive match; any other text, including different casing, goes to the
        // ignore branch.
        if (command == "ClearAndReenroll")
        {
            await ClearAndReenrollAsync(ct);
        }
        else
        {
            _logger.LogWarning(
                "UserHeartbeatWorker received command '{Command}' — not applicable to the user agent; ignoring. " +
                "The machine agent will handle it.",
                command);
        }
    }

    private async Task ClearAndReenrollAsync(CancellationToken ct)
    {
        // Errors are logged and swallowed, so a failed clear never fails the tick.
        try
        {
            _logger.LogInformation(
                "ClearAndReenroll command: clearing user enrollment state; " +
                "UserEnrollmentWorker will submit a fresh CSR on its next tick. " +
                "The existing user certificate will remain installed until the replacement is deployed.");
            await _enrollmentStore.ClearAsync(ct);
            _logger.LogInformation("User enrollment state cleared; re-enrollment will begin on next tick.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear user enrollment state for ClearAndReenroll.");
        }
    }
}
