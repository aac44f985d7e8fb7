/*
 * Udp is the zero member, so a default SyslogSettings sends plain UDP to port 514.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum SyslogTransport
{
    Udp,
    Tcp,
    TcpTls
}

/// <summary>Rfc5424 is the zero member and the formatter's default arm.</summary>
public enum SyslogFormat
{
    Rfc5424,
    Rfc3164,
    Json
}

/// <summary>TCP framing (RFC 6587): LF-terminated non-transparent framing is the default.</summary>
public enum SyslogTcpFraming
{
    NonTransparent,
    OctetCounting
}
