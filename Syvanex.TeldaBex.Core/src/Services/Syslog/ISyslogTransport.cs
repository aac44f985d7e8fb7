namespace Syvanex.TeldaBex.Core.Services.Syslog;

/// <summary>
/// Connected transport that delivers one already framed syslog message per <see cref="SendAsync"/> call and owns its connection (connect / TLS handshake /
/// close). UDP offers no delivery confirmation; TCP transports throw on any write failure so the forwarder can reconnect and re-send.
/// </summary>
internal interface ISyslogTransport :
    IAsyncDisposable
{
    /// <summary>Send one serialised syslog message.</summary>
    /// <exception cref="OperationCanceledException">The send was cancelled.</exception>
    /// <exception cref="IOException">The connection is broken (reconnect and resend).</exception>
    Task 
        SendAsync(
                  string message,
                  CancellationToken ct );
}
