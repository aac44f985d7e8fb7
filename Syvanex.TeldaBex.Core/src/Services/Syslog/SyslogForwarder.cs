/*
 * Takes syslog events from any number of producers through a bounded in-memory queue and sends
 * them one at a time from a single background loop that owns the network connection. Enqueue never
 * blocks or throws. ExecuteAsync first loads settings, then reads the queue, re-checks the current
 * settings for each event and passes it to SendOrRecordAsync, which formats it, reuses or rebuilds
 * the transport and updates the counters and back-off. Settings are held in one volatile snapshot
 * that ReloadAsync swaps. The loop sees a new snapshot by reference and reconnects. SendTestAsync
 * uses its own short-lived connection and never touches the loop's state.
 */
using System.Diagnostics;
using System.Threading.Channels;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Syslog;

/// <summary>
/// Background service that drains the syslog queue and forwards each event to the configured collector (RFC 3164/5424
/// over UDP, TCP, or TCP+TLS), reloading its configuration when it changes. An unreachable collector only ever costs
/// queued messages (<see cref="QueueCapacity"/>; new messages are dropped once the queue is full)
/// and a back-off, never request threads or producers.
/// </summary>
public sealed class SyslogForwarder :
    BackgroundService,
    ISyslogForwarder
{
    /// <summary>Log category of the forwarder itself, excluded from server-log forwarding to avoid a feedback loop.</summary>
    public const string LogSourcePrefix = "Syvanex.TeldaBex.Core.Services.Syslog";

    /// <summary>
    /// Bounds memory while the collector is down: once 10,000 events are waiting, TryWrite in
    /// Enqueue fails and the event is counted as dropped rather than blocking the producer.
    /// </summary>
    private const int QueueCapacity = 10_000;
    /// <summary>
    /// Failure warnings are logged at most once per this interval, so a collector that stays down
    /// gives one warning per five minutes rather than one per message.
    /// </summary>
    private static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes( 5 );
    /// <summary>
    /// Cap for the doubling back-off applied in SendOrRecordAsync.
    /// </summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds( 30 );

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SyslogForwarder> _logger;
    private readonly Channel<SyslogEvent> _queue;
    /// <summary>
    /// Read once and passed to the formatter with every message.
    /// </summary>
    private readonly int _procId = Environment.ProcessId;

    /// <summary>
    /// Whole settings snapshot, replaced but never mutated here; readers copy it to a local first
    /// so every check within one call sees the same snapshot. Volatile makes a swap by ReloadAsync
    /// visible to producer threads and the loop without locks.
    /// </summary>
    private volatile SyslogSettings _settings = new();
    /// <summary>
    /// Precomputed from the snapshot's ServerLogMinimumLevel so WantsServerLog, which runs for
    /// every log event, does no string parsing.
    /// </summary>
    private volatile SyslogSeverity _serverLogFloor = SyslogSeverity.Warning;

    // Forwarder-task state (only the forwarder task touches the transport).
    private ISyslogTransport? _transport;
    /// <summary>
    /// The exact settings instance _transport was connected with; EnsureTransportAsync compares it
    /// by reference, so any new snapshot forces a reconnect.
    /// </summary>
    private SyslogSettings? _transportSettings;
    /// <summary>
    /// Delay applied before the next event's first attempt; zero while the collector is healthy.
    /// </summary>
    private TimeSpan _backoff = TimeSpan.Zero;
    private DateTime _lastErrorLoggedAt = DateTime.MinValue;

    // Status counters.
    private long _sent;
    /// <summary>
    /// Events refused because the queue was full; changed with Interlocked because Enqueue runs on
    /// many threads at once.
    /// </summary>
    private long _dropped;
    /// <summary>
    /// Events given up after both send attempts; such an event is not re-queued.
    /// </summary>
    private long _failed;
    private DateTime? _lastSentAt;
    private DateTime? _lastErrorAt;
    private string? _lastError;

    /// <summary>Initialises a new instance of the <see cref="SyslogForwarder"/> class.</summary>
    public SyslogForwarder(
        IServiceScopeFactory scopes,
        SyslogSinkBridge bridge,
        ILogger<SyslogForwarder> logger )
    {
        this._scopes = scopes;
        this._logger = logger;
        // In Wait mode TryWrite returns false on a full queue instead of overwriting older events.
        // SingleReader matches the one ExecuteAsync loop; SingleWriter is false because any
        // request or logging thread may enqueue.
        this._queue = Channel.CreateBounded<SyslogEvent>( new BoundedChannelOptions( QueueCapacity )
        {
            FullMode     = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        } );
        // Publishes this instance to the log sink through the singleton bridge; the bridge's
        // Forwarder stays null until this runs.
        bridge.Forwarder = this;
    }

    /// <inheritdoc />
    public bool AuditEnabled
    {
        get
        {
            // Copied once so both flags come from the same snapshot even if a reload swaps
            // _settings in between.
            SyslogSettings settings = this._settings;
            return settings.Enabled && settings.ForwardAuditLog;
        }
    }

    /// <inheritdoc />
    public bool WantsServerLog( SyslogSeverity severity ) => this._settings is { Enabled: true, ForwardServerLog: true }
                                                          && severity <= this._serverLogFloor;

    /// <inheritdoc />
    public void Enqueue( SyslogEvent evt )
    {
        try
        {
            // With forwarding disabled, events are discarded before the queue so nothing piles up.
            // The per-stream flags are checked again by the loop, since settings can change while
            // an event waits.
            if ( !this._settings.Enabled )
                return;

            if ( !this._queue.Writer.TryWrite( evt ) )
            {
                // Drop warnings are logged for the 1st, 1000th, 2000th and later multiples of
                // 1000; for example, 2500 drops give three warnings, which keeps the log readable
                // during a long outage.
                long dropped = Interlocked.Increment( ref this._dropped );
                if ( dropped == 1 || dropped % 1000 == 0 )
                {
                    this._logger.LogWarning(
                        "Syslog queue full ({Capacity} messages); {Dropped} message(s) dropped so far. The collector at {Endpoint} is likely unreachable.",
                        QueueCapacity,
                        dropped,
                        DescribeEndpoint( this._settings ) );
                }
            }
        }
        catch ( Exception ex )
        {
            // Producers include the logging pipeline and audit writes, so queueing must never
            // throw back into them.
            this._logger.LogDebug( ex, "Failed to queue a syslog message." );
        }
    }

    /// <inheritdoc />
    public async Task ReloadAsync( CancellationToken ct = default )
    {
        // A load failure throws to the caller and leaves the old snapshot in place.
        SyslogSettings settings = await this.LoadSettingsAsync( ct );
        // The new snapshot object also makes the loop reconnect on its next send; see
        // EnsureTransportAsync.
        this.ApplySettings( settings );
        this._logger.LogInformation(
            "Syslog forwarding reloaded: enabled={Enabled}, endpoint={Endpoint}, format={Format}, audit={Audit}, serverLog={ServerLog} (min {MinLevel}).",
            settings.Enabled,
            DescribeEndpoint( settings ),
            settings.Format,
            settings.ForwardAuditLog,
            settings.ForwardServerLog,
            settings.ServerLogMinimumLevel );
    }

    /// <inheritdoc />
    public SyslogForwarderStatus GetStatus()
    {
        // Endpoint is reported only while enabled. Counters are read atomically; the timestamps
        // and last error are plain reads of values the loop writes.
        SyslogSettings settings = this._settings;
        return new SyslogForwarderStatus(
            Enabled : settings.Enabled,
            Endpoint: settings.Enabled ? DescribeEndpoint( settings ) : null,
            Queued  : this._queue.Reader.Count,
            Sent    : Interlocked.Read( ref this._sent ),
            Dropped : Interlocked.Read( ref this._dropped ),
            Failed  : Interlocked.Read( ref this._failed ),
            LastSentAt: this._lastSentAt,
            LastErrorAt: this._lastErrorAt,
            LastError: this._lastError );
    }

    /// <inheritdoc />
    public async Task<SyslogTestResult> SendTestAsync( SyslogSettings? settings = null, CancellationToken ct = default )
    {
        // A caller can pass settings to test values that are not yet saved; otherwise the stored
        // settings are tested.
        settings ??= await this.LoadSettingsAsync( ct );

        if ( string.IsNullOrWhiteSpace( settings.Host ) )
            return new SyslogTestResult( false, "No syslog host is configured." );

        var evt = new SyslogEvent(
            DateTimeOffset.UtcNow,
            SyslogSeverity.Notice,
            SyslogStream.Audit,
            "Syslog.Test",
            "Syvanex TeldaBex syslog test message — forwarding is configured correctly.",
            [ new KeyValuePair<string, string>( "origin", ResolveHostname( settings ) ) ] );

        // Formatted the same way as forwarded traffic, so the collector sees what real messages
        // will look like.
        string message = SyslogFormatter.Format( settings, evt, ResolveHostname( settings ), this._procId );

        // A dedicated connection, disposed in finally, so a test never touches the loop's
        // transport or back-off and is not counted in the status.
        ISyslogTransport? transport = null;
        // Timing covers connect, any TLS handshake and the send.
        var sw = Stopwatch.StartNew();
        try
        {
            transport = await SyslogTransportFactory.ConnectAsync( settings, ct );
            await transport.SendAsync( message, ct );
            string note = settings.Transport == SyslogTransport.Udp
                ? " (UDP is fire-and-forget — this confirms the datagram was sent, not that it arrived.)"
                : string.Empty;
            return new SyslogTestResult( true, $"Test message sent to {DescribeEndpoint( settings )} in {sw.ElapsedMilliseconds} ms.{note}" );
        }
        catch ( Exception ex )
        {
            // Every failure, including cancellation, is returned as a failed result carrying the
            // exception message rather than thrown.
            return new SyslogTestResult( false, $"Failed to send to {DescribeEndpoint( settings )}: {ex.Message}" );
        }
        finally
        {
            if ( transport is not null )
                await transport.DisposeAsync();
        }
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync( CancellationToken stoppingToken )
    {
        // Runs before the queue is read; events queued in the meantime wait in the channel.
        await this.LoadSettingsWithRetryAsync( stoppingToken );

        try
        {
            await foreach ( SyslogEvent evt in this._queue.Reader.ReadAllAsync( stoppingToken ) )
            {
                // Snapshot taken per event, so events queued under old settings are filtered by
                // the current ones; for example, audit events still waiting after audit forwarding
                // is switched off are skipped here.
                SyslogSettings settings = this._settings;
                if ( !settings.Enabled )
                    continue;

                if ( evt.Stream is SyslogStream.Audit && !settings.ForwardAuditLog )
                    continue;

                if ( evt.Stream is SyslogStream.ServerLog && !settings.ForwardServerLog )
                    continue;

                // Awaited one at a time, so events keep their order and any back-off delay holds
                // back the whole queue.
                await this.SendOrRecordAsync( settings, evt, stoppingToken );
            }
        }
        catch ( OperationCanceledException ) when (stoppingToken.IsCancellationRequested)
        {
            // Host is shutting down.
        }
        finally
        {
            // Runs on shutdown and when the loop faults, so the connection is closed either way.
            await this.DisposeTransportAsync();
        }
    }

    /// <summary>Sends one formatted message, reconnecting once on failure; failures feed the back-off and status.</summary>
    private async Task SendOrRecordAsync( SyslogSettings settings, SyslogEvent evt, CancellationToken ct )
    {
        // Formatted once outside the retry loop, so both attempts send identical text.
        string message = SyslogFormatter.Format( settings, evt, ResolveHostname( settings ), this._procId );

        // Two attempts: the second covers a kept connection the collector has closed since the
        // last send, by disposing it and connecting afresh.
        for ( int attempt = 1; attempt <= 2; attempt++ )
        {
            try
            {
                // Only the first attempt waits; the second follows immediately as the reconnect.
                if ( attempt == 1 && this._backoff > TimeSpan.Zero )
                {
                    await Task.Delay( this._backoff, ct );
                }

                ISyslogTransport transport = await this.EnsureTransportAsync( settings, ct );
                await transport.SendAsync( message, ct );

                // Success resets the back-off, so the next event goes out without delay.
                Interlocked.Increment( ref this._sent );
                this._backoff = TimeSpan.Zero;
                this._lastSentAt = DateTime.UtcNow;
                this._lastError = null;
                break;
            }
            catch ( OperationCanceledException ) when (ct.IsCancellationRequested)
            {
                // Shutdown cancellation reaches ExecuteAsync instead of being counted as a
                // failure.
                throw;
            }
            catch ( Exception ex )
            {
                // The transport is dropped on every failure, so the next attempt or event
                // reconnects rather than reusing a broken connection.
                await this.DisposeTransportAsync();

                // After the second failure the event is counted as failed and discarded. Over
                // consecutive failed events the back-off runs 1, 2, 4, 8, 16 and then 30 s, since
                // 32 s is capped at MaxBackoff.
                if ( attempt == 2 )
                {
                    Interlocked.Increment( ref this._failed );
                    this._lastErrorAt = DateTime.UtcNow;
                    this._lastError = ex.Message;

                    // Exponential back-off (1 s doubling to 30 s) so a dead collector costs nothing but the queue.
                    this._backoff = this._backoff == TimeSpan.Zero
                        ? TimeSpan.FromSeconds( 1 )
                        : TimeSpan.FromTicks( Math.Min( this._backoff.Ticks * 2, MaxBackoff.Ticks ) );

                    // The first failure is always logged because _lastErrorLoggedAt starts at
                    // MinValue.
                    if ( DateTime.UtcNow - this._lastErrorLoggedAt > ErrorLogInterval )
                    {
                        this._lastErrorLoggedAt = DateTime.UtcNow;
                        this._logger.LogWarning(
                            ex,
                            "Syslog forwarding to {Endpoint} failed; retrying with back-off. {Failed} message(s) have failed to send.",
                            DescribeEndpoint( settings ),
                            Interlocked.Read( ref this._failed ) );
                    }
                }
            }
        }
    }

    /// <summary>Returns the current transport, (re)connecting when none exists or the endpoint settings changed.</summary>
    private async Task<ISyslogTransport> EnsureTransportAsync( SyslogSettings settings, CancellationToken ct )
    {
        // Compared by reference rather than by value: a reload with identical values still
        // reconnects, and the common path compares no fields.
        if ( this._transport is not null && ReferenceEquals( this._transportSettings, settings ) )
            return this._transport;

        // The old connection is closed before the new one opens. If ConnectAsync throws,
        // _transport stays null and the caller's catch records the failure.
        await this.DisposeTransportAsync();
        this._transport = await SyslogTransportFactory.ConnectAsync( settings, ct );
        this._transportSettings = settings;
        return this._transport;
    }

    /// <summary>Closes and discards the current transport, if any.</summary>
    private async Task DisposeTransportAsync()
    {
        if ( this._transport is null )
            return;

        try
        {
            await this._transport.DisposeAsync();
        }
        catch
        {
            // Best effort close; the next send creates a fresh transport.
        }

        // Cleared even when disposal threw, so EnsureTransportAsync never returns a disposed
        // transport.
        this._transport = null;
        this._transportSettings = null;
    }

    /// <summary>Loads settings at startup, retrying briefly in case the database is not ready yet.</summary>
    private async Task LoadSettingsWithRetryAsync( CancellationToken ct )
    {
        // Up to five tries, waiting 2, 4, 6, 8 and 10 s after the failures, about 30 s in all, for
        // a database that starts after the host.
        for ( int attempt = 1; attempt <= 5 && !ct.IsCancellationRequested; attempt++ )
        {
            try
            {
                SyslogSettings settings = await this.LoadSettingsAsync( ct );
                this.ApplySettings( settings );

                if ( settings.Enabled )
                {
                    this._logger.LogInformation(
                        "Syslog forwarding enabled: {Endpoint} ({Transport}, {Format}); audit={Audit}, serverLog={ServerLog} (min {MinLevel}).",
                        DescribeEndpoint( settings ),
                        settings.Transport,
                        settings.Format,
                        settings.ForwardAuditLog,
                        settings.ForwardServerLog,
                        settings.ServerLogMinimumLevel );
                }
                else
                {
                    this._logger.LogDebug( "Syslog forwarding is disabled." );
                }

                return;
            }
            catch ( Exception ex )
            {
                this._logger.LogDebug( ex, "Could not load syslog settings (attempt {Attempt}/5); retrying.", attempt );

                try
                {
                    await Task.Delay( TimeSpan.FromSeconds( attempt * 2 ), ct );
                }
                catch ( OperationCanceledException )
                {
                    // Shutdown during the wait ends startup without the warning below.
                    return;
                }
            }
        }

        // Reached after five failed loads; _settings keeps its initial default until a ReloadAsync
        // succeeds.
        this._logger.LogWarning( "Syslog settings could not be loaded after 5 attempts; forwarding stays off until the settings are saved again in Settings → Syslog." );
    }

    /// <summary>Loads the persisted settings through a short-lived scope (the forwarder is a singleton).</summary>
    private async Task<SyslogSettings> LoadSettingsAsync( CancellationToken ct )
    {
        using IServiceScope scope = this._scopes.CreateScope();
        // The repository is resolved from a fresh scope on each call, so this singleton holds on
        // to no scoped dependencies.
        var repo = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
        return await repo.GetSyslogSettingsAsync( ct );
    }

    /// <summary>Applies freshly loaded settings and precomputes the server-log severity floor.</summary>
    private void ApplySettings( SyslogSettings settings )
    {
        // The floor is written before the snapshot. WantsServerLog reads the snapshot first, so a
        // caller that sees the new settings also sees the matching floor.
        this._serverLogFloor = ParseFloor( settings.ServerLogMinimumLevel );
        this._settings = settings;
    }

    /// <summary>Maps the configured Serilog minimum level to the canonical syslog severity floor.</summary>
    private static SyslogSeverity ParseFloor( string? serilogLevel ) => ( serilogLevel ?? string.Empty ).Trim()
                                                                                                       .ToLowerInvariant() switch
    {
        "verbose"     => SyslogSeverity.Debug,
        "debug"       => SyslogSeverity.Debug,
        "information" => SyslogSeverity.Informational,
        "warning"     => SyslogSeverity.Warning,
        "error"       => SyslogSeverity.Error,
        "fatal"       => SyslogSeverity.Critical,
        _             => SyslogSeverity.Warning
    };

    /// <summary>Resolves the hostname sent in the syslog header (override, else the machine name).</summary>
    private static string ResolveHostname( SyslogSettings settings ) => string.IsNullOrWhiteSpace( settings.HostnameOverride )
        ? Environment.MachineName
        : settings.HostnameOverride.Trim();

    /// <summary>Short endpoint description for status and logs.</summary>
    private static string DescribeEndpoint( SyslogSettings settings ) => $"{settings.Transport switch
    {
        SyslogTransport.Tcp    => "tcp",
        SyslogTransport.TcpTls => "tls",
        _                      => "udp"
    }}://{settings.Host}:{settings.Port}";
}
