/*
 * Turns a settings snapshot into a connected transport. Host and port are validated, then the
 * transport kind selects a UDP sender or a TCP connection, optionally wrapped in TLS. The TCP
 * connect and the TLS handshake each get a 10 s limit combined with the caller's token, and a
 * half-built client is disposed on failure. The TLS callback accepts any certificate, keeps
 * default validation, or checks the chain against PEM CA certificates. Each TCP send writes and
 * flushes one frame and turns a closed socket into an IOException, which the forwarder treats as a
 * reason to reconnect.
 */
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Syslog;

/// <summary>
/// Creates and connects syslog transports from a settings snapshot: UDP datagram sender, plain TCP, or TCP wrapped in TLS (server-certificate validation —
/// default chain/name validation, an optionally pinned CA, or  explicitly  “allow untrusted”). Used by the forwarder and the connection
/// test endpoint.
/// </summary>
internal static class SyslogTransportFactory
{
    /// <summary>Connect a transport for the configured endpoint (throws when the collector is unreachable or TLS fails).</summary>
    public static async Task<ISyslogTransport> ConnectAsync( SyslogSettings settings, CancellationToken ct )
    {
        // Surrounding whitespace in the host is ignored. An empty host throws before any socket is
        // created, and the forwarder counts that as a send failure.
        string host = settings.Host?.Trim() ?? string.Empty;
        if ( string.IsNullOrEmpty( host ) )
            throw new InvalidOperationException( "Syslog host is not configured." );

        // Out-of-range ports fall back to 514; for example, both 0 and 70000 connect to 514.
        int port = settings.Port is > 0 and <= 65535 ? settings.Port : 514;

        // Any value other than Tcp or TcpTls yields the UDP sender, which opens no connection up
        // front and so cannot fail here.
        return settings.Transport switch
        {
            SyslogTransport.Tcp    => await TcpSyslogTransport.ConnectAsync( host, port, settings, false, ct ),
            SyslogTransport.TcpTls => await TcpSyslogTransport.ConnectAsync( host, port, settings, true, ct ),
            _                      => new UdpSyslogTransport( host, port )
        };
    }
}

/// <summary>UDP datagram sender. One message = one datagram; no handshake, no delivery guarantee.</summary>
internal sealed class UdpSyslogTransport(
    string host,
    int port ) :
        ISyslogTransport
{
    /// <summary>
    /// Not bound to a peer; each send names the host and port.
    /// </summary>
    private readonly UdpClient _client = new();

    /// <inheritdoc />
    public async Task SendAsync( string message, CancellationToken ct )
    {
        // One message per datagram, encoded as UTF-8, with no length prefix or terminator.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes( message );
        await this._client.SendAsync( bytes, host, port, ct );
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        this._client.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>TCP sender (RFC 5425): connects within 10 s (every await aborts on <paramref name="ct"/> and the timeout), optionally performs a 10 s TLS handshake, then writes one octet-counted or LF-terminated frame per message.</summary>
internal sealed class TcpSyslogTransport :
    ISyslogTransport
{
    private readonly TcpClient _client;
    private readonly Stream _stream; // network stream, or SslStream when TLS is in use
    private readonly SyslogTcpFraming _framing;

    /// <summary>
    /// Private, so instances come only from ConnectAsync and every transport holds an established
    /// connection and a ready stream.
    /// </summary>
    private TcpSyslogTransport(
        TcpClient client,
        Stream stream,
        SyslogTcpFraming framing )
    {
        this._client = client;
        this._stream = stream;
        this._framing = framing;
    }

    /// <summary>Connect (and, when <paramref name="useTls"/>, hand-shake) a TCP transport.</summary>
    public static async Task<TcpSyslogTransport> ConnectAsync(
        string host,
        int port,
        SyslogSettings settings,
        bool useTls,
        CancellationToken ct )
    {
        // NoDelay sends each small frame at once instead of holding it back to coalesce with later
        // writes.
        var client = new TcpClient { NoDelay = true };
        Stream stream;

        try
        {
            // The linked token ends the connect on caller cancellation or after 10 s, whichever
            // comes first.
            using ( var connectCts = CancellationTokenSource.CreateLinkedTokenSource( ct ) )
            {
                connectCts.CancelAfter( TimeSpan.FromSeconds( 10 ) );
                await client.ConnectAsync( host, port, connectCts.Token );

                if ( useTls )
                {
                    // Passing false for leaveInnerStreamOpen means disposing the SslStream also
                    // closes the network stream.
                    var ssl = new SslStream( client.GetStream(), false, BuildValidationCallback( settings ) );
                    // A second, separate 10 s budget, so a slow connect does not eat into the
                    // handshake time.
                    using ( var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource( ct ) )
                    {
                        handshakeCts.CancelAfter( TimeSpan.FromSeconds( 10 ) );
                        // TargetHost is the configured host name, which both default validation
                        // and the pinned callback check the certificate name against.
                        await ssl.AuthenticateAsClientAsync( new SslClientAuthenticationOptions
                                                             {
                                                                 TargetHost = host,
                                                                 EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                                                             },
                                                             handshakeCts.Token );
                        stream = ssl;
                    }
                }
                else
                    stream = client.GetStream();
            }
        }
        catch
        {
            // Closes the socket of a connect or handshake that failed or timed out, then rethrows
            // to the caller.
            client.Dispose();
            throw;
        }

        // Framing is fixed for the life of the connection; a changed setting reaches the forwarder
        // only through the reconnect that a new settings snapshot triggers.
        return new TcpSyslogTransport( client, stream, settings.TcpFraming );
    }

    /// <summary>Build the server-certificate callback: default validation, an explicitly trusted-anyway callback, or CA pinning (custom trust store).</summary>
    internal static RemoteCertificateValidationCallback? BuildValidationCallback( SyslogSettings settings )
    {
        // Accepts any certificate, skipping both the name check and the chain check.
        if ( settings.TlsAllowUntrusted )
            return ( _, _, _, _ ) => true;

        if ( string.IsNullOrWhiteSpace( settings.TlsCaCertificatePem ) )
            return null; // default OS chain + host-name validation

        var pinned = new X509Certificate2Collection();
        // The PEM may contain several CA certificates, and every certificate imported becomes a
        // trust anchor.
        pinned.ImportFromPem( settings.TlsCaCertificatePem.AsSpan() );

        return ( _, serverCert, serverChain, errors ) =>
        {
            // An empty pin set rejects every server rather than falling back to default trust.
            if ( serverCert is null || pinned.Count == 0 )
                return false;

            // The host name must still match; the chain has to terminate at the pinned CA.
            if ( ( errors & ( SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch ) ) != 0 )
                return false;

            // Chain errors reported by the platform are not consulted; this chain is rebuilt
            // against the pinned certificates only.
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // private CA, typically no CRL/OCSP reachable
            // With CustomRootTrust only the pinned certificates count as roots, so a chain that
            // ends at a publicly trusted CA still fails.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange( pinned );
            // Intermediates sent by the server in the handshake are offered as chain-building
            // material only; they are not trust anchors.
            if ( serverChain is not null )
            {
                chain.ChainPolicy.ExtraStore.AddRange( serverChain.ChainPolicy.ExtraStore );
                foreach ( X509ChainElement element in serverChain.ChainElements )
                    chain.ChainPolicy.ExtraStore.Add( element.Certificate );
            }

            // A new certificate is loaded from the raw bytes so the chain works on an instance
            // this call owns and disposes.
            using var cert = X509CertificateLoader.LoadCertificate( serverCert.GetRawCertData() );
            return chain.Build( cert );
        };
    }

    /// <inheritdoc />
    public async Task SendAsync( string message, CancellationToken ct )
    {
        // Both framings build a single buffer so each message goes out in one write.
        byte[] payload;

        // Octet counting prefixes the UTF-8 byte count and a space, so "hello" becomes "5 hello".
        // "é" counts as 2, which is why the length is taken from the encoded bytes and not from
        // the string.
        if ( this._framing == SyslogTcpFraming.OctetCounting )
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes( message );
            byte[] prefix = System.Text.Encoding.ASCII.GetBytes( bytes.Length.ToString( CultureInfo.InvariantCulture ) + " " );
            payload = new byte[prefix.Length + bytes.Length];
            prefix.CopyTo( payload, 0 );
            bytes.CopyTo( payload, prefix.Length );
        }
        else
            payload = System.Text.Encoding.UTF8.GetBytes( message + "\n" );

        await this._stream.WriteAsync( payload, ct );
        // Flushed so the frame has left the stream before the connection state is checked below.
        await this._stream.FlushAsync( ct );

        // TCP_NODELAY is set, so peer loss often surfaces only on the next write; surface it here instead.
        if ( !this._client.Connected )
            throw new IOException( "Syslog collector closed the connection." );
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The stream is closed before the socket. A failure while closing the stream, such as a
        // TLS close on a dead connection, is swallowed so the socket is still disposed.
        try
        {
            await this._stream.DisposeAsync();
        }
        catch
        {
            // Ignore: falls through to closing the socket.
        }

        this._client.Dispose();
    }
}
