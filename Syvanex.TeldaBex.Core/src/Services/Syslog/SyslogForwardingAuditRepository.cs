/*
 * Wraps another audit repository. Writes go to the inner repository first, and only after that
 * succeeds is the entry mapped to an audit-stream syslog event and queued on the forwarder;
 * queries pass straight through. The mapping turns the entry's fields into structured-data pairs,
 * normalises its time to UTC and picks a severity from keywords in the event type. Forwarding
 * problems are logged at debug level and never fail the write.
 */
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Syslog;

/// <summary>
/// <see cref="IAuditRepository"/> decorator that forwards every logged audit entry to syslog in addition to
/// recording it, so all audit producers (controllers, services) benefit with no changes. Forwarding happens after the inner write succeeds
/// and is skipped entirely when syslog or the audit stream is disabled.
/// </summary>
public sealed class SyslogForwardingAuditRepository :
    IAuditRepository
{
    private readonly IAuditRepository _inner;
    private readonly ISyslogForwarder _forwarder;
    private readonly ILogger<SyslogForwardingAuditRepository> _logger;

    /// <summary>Initialises a new instance of the <see cref="SyslogForwardingAuditRepository"/> class.</summary>
    public SyslogForwardingAuditRepository(
        IAuditRepository inner,
        ISyslogForwarder forwarder,
        ILogger<SyslogForwardingAuditRepository> logger )
    {
        this._inner = inner;
        this._forwarder = forwarder;
        this._logger = logger;
    }

    /// <inheritdoc />
    public async Task AddAsync( AuditLogEntry entry, CancellationToken ct = default )
    {
        // If the inner write throws, the exception propagates and nothing is forwarded, so syslog
        // never reports an entry that was not stored.
        await this._inner.AddAsync( entry, ct );

        // Checked before mapping so a disabled stream costs no allocation.
        if ( !this._forwarder.AuditEnabled )
            return;

        // The entry is already stored, so a mapping or queueing error must not surface as a failed
        // audit write.
        try
        {
            this._forwarder.Enqueue( ToSyslogEvent( entry ) );
        }
        catch ( Exception ex )
        {
            this._logger.LogDebug( ex, "Failed to forward audit entry {EventType} to syslog.", entry.EventType );
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AuditLogEntry>> QueryAsync(
        string? eventType = null,
        string? actor = null,
        Guid? resourceId = null,
        DateTime? from = null,
        DateTime? to = null,
        int skip = 0,
        int take = 100,
        CancellationToken ct = default ) => this._inner.QueryAsync( eventType,
                                                                   actor,
                                                                   resourceId,
                                                                   from,
                                                                   to,
                                                                   skip,
                                                                   take,
                                                                   ct );

    /// <summary>Maps an audit entry to a syslog event.</summary>
    internal static SyslogEvent ToSyslogEvent( AuditLogEntry entry )
    {
        // Capacity 5 matches the most pairs Add can append. Empty fields are left out, so the list
        // may hold fewer pairs or none.
        var sd = new List<KeyValuePair<string, string>>( 5 );
        Add( "actor", entry.ActorIdentity );
        Add( "srcIp", entry.ActorIpAddress );
        Add( "resourceType", entry.ResourceType );
        Add( "resourceId", entry.ResourceId?.ToString() );
        Add( "details", entry.DetailsJson );

        // A time with Unspecified kind is taken to be UTC already and relabelled without shifting.
        // Local times are converted; for example, 10:00 local at UTC+2 becomes 08:00 with offset
        // zero.
        return new SyslogEvent(
            new DateTimeOffset( entry.OccurredAt.Kind == DateTimeKind.Unspecified
                                    ? DateTime.SpecifyKind( entry.OccurredAt, DateTimeKind.Utc )
                                    : entry.OccurredAt.ToUniversalTime(),
                                TimeSpan.Zero ),
            SeverityFor( entry.EventType ),
            SyslogStream.Audit,
            entry.EventType,
            entry.Description,
            sd );

        void Add( string key, string? value )
        {
            // Null and whitespace values are skipped so collectors never receive empty parameters.
            if ( !string.IsNullOrWhiteSpace( value ) )
                sd.Add( new KeyValuePair<string, string>( key, value! ) );
        }
    }

    /// <summary>Heuristic severity by the dotted-lowercase audit event type name.</summary>
    internal static SyslogSeverity SeverityFor( string? eventType )
    {
        // A missing event type defaults to Informational.
        if ( string.IsNullOrWhiteSpace( eventType ) )
            return SyslogSeverity.Informational;

        // Matching ignores case and finds the keyword anywhere in the name.
        string e = eventType.ToLowerInvariant();

        // Warning keywords are tested first and so win over notice keywords. For example,
        // backup.restore.failed is Warning, backup.completed is Notice, and certificate.issued
        // matches neither and is Informational.
        if ( e.Contains( "failed" ) ||
             e.Contains( "failure" ) ||
             e.Contains( "denied" ) ||
             e.Contains( "rejected" ) ||
             e.Contains( "lockout" ) ||
             e.Contains( "locked" ) ||
             e.Contains( "invalid" ) ||
             e.Contains( "unauthorized" ) )
        {
            return SyslogSeverity.Warning;
        }

        if ( e.Contains( "revoked" ) ||
             e.Contains( "revocation" ) ||
             e.Contains( "deleted" ) ||
             e.Contains( "disabled" ) ||
             e.Contains( "rotated" ) ||
             e.Contains( "retired" ) ||
             e.Contains( "reset" ) ||
             e.Contains( "restore" ) ||
             e.Contains( "backup" ) )
        {
            return SyslogSeverity.Notice;
        }

        return SyslogSeverity.Informational;
    }
}
