/*
 * Syslog severities carry explicit numbers, and a lower number is more severe.
 */
namespace Syvanex.TeldaBex.Core.Abstractions;

public enum SyslogSeverity
{
    Emergency = 0,
    Alert = 1,
    Critical = 2,
    Error = 3,
    Warning = 4,
    Notice = 5,
    Informational = 6,
    Debug = 7
}

public enum SyslogStream
{
    Audit,
    ServerLog
}
