/*
 * Turns one SyslogEvent into a single text record in RFC 5424, RFC 3164 or JSON form.
 * settings.Format picks the form, and any value other than Rfc3164 or Json falls back to RFC 5424.
 * Format derives PRI from the stream's facility and the severity, then passes it to one of three
 * builders. The builders share the helpers: SingleLine for the message, Ascii for header tokens,
 * and ParamName and EscapeSdParam for RFC 5424 structured data. The formatter keeps no state, and
 * the caller supplies the hostname and process id.
 */
using System.Text;
using System.Text.Json;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Syslog;

/// <summary>
/// Pure formatting of a <see cref="SyslogEvent"/> into one syslog record, per
/// <see cref="SyslogSettings.Format"/>. Pure so it is dead simple to test and has no dependency on
/// socket or timer state.
/// </summary>
public static class SyslogFormatter
{
    /// <summary>Hard cap on the message part one record carries; longer messages are truncated.</summary>
    public const int MaxMessageChars = 6000;

    /// <summary>The RFC 5424 "NILVALUE" dash, or the RFC 3164 equivalent for an absent element.</summary>
    private const string Nil = "-";

    /// <summary>
    /// Formats <paramref name="evt"/> into a single record. <paramref name="hostname"/> is the emitter
    /// hostname for the HOSTNAME element / embedded host field; <paramref name="procId"/> is this
    /// service's PID.
    /// </summary>
    public static string Format(SyslogSettings settings, SyslogEvent evt, string hostname, int procId)
    {
        // Stream picks the facility number; PRI = facility * 8 + severity per RFC 5424 / 3164.
        int facility = evt.Stream == SyslogStream.Audit ? settings.AuditFacility : settings.ServerLogFacility;
        // Facility is clamped to 0..23 before multiplying; for example, facility 16 with severity
        // 6 gives 16*8+6 = 134, and a configured facility of 30 is treated as 23.
        int pri = Clamp(facility, 0, 23) * 8 + (int)evt.Severity;

        return settings.Format switch
        {
            SyslogFormat.Rfc3164 => FormatRfc3164(settings, evt, hostname, procId, pri),
            SyslogFormat.Json => FormatJson(settings, evt, hostname, procId, pri, facility),
            _ => FormatRfc5424(settings, evt, hostname, procId, pri),
        };
    }

    // ---------- RFC 5424 ----------

    private static string FormatRfc5424(SyslogSettings settings, SyslogEvent evt, string hostname, int procId, int pri)
    {
        StringBuilder sb = new(256);
        sb.Append('<').Append(pri).Append(">1 ");                       // PRI VERSION(1)
        // The timestamp is converted to UTC and written with six fractional digits and a literal Z
        // in the invariant culture, so the output doesn't vary with the server locale.
        sb.Append(evt.Timestamp.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(' ').Append(Ascii(hostname, 255));                     // HOSTNAME
        sb.Append(' ').Append(Ascii(settings.AppName, 48));              // APP-NAME
        sb.Append(' ').Append(procId.ToString(System.Globalization.CultureInfo.InvariantCulture)); // PROCID
        sb.Append(' ').Append(Ascii(evt.MsgId, 32));                     // MSGID
        sb.Append(' ').Append(StructuredData(settings, evt));            // STRUCTURED-DATA
        sb.Append(' ').Append(SingleLine(evt.Message));                  // MSG
        return sb.ToString();
    }

    /// <summary>
    /// Builds the STRUCTURED-DATA element. One element keyed by the configured SD-ID carries all
    /// the fields, so SIEM rules can <c>match</c> on
    /// <c>[teldabex@32473 action="production-certificate-issued"]</c> without parsing free text.
    /// </summary>
    private static string StructuredData(SyslogSettings settings, SyslogEvent evt)
    {
        if (evt.StructuredData is null || evt.StructuredData.Count == 0)
        {
            return Nil;
        }

        // A blank configured SD-ID falls back to the built-in default; a configured one is trimmed
        // and then clipped to 32 characters by Ascii.
        string sdId = string.IsNullOrWhiteSpace(settings.StructuredDataId) ? "teldabex@32473" : settings.StructuredDataId.Trim();

        StringBuilder sb = new(128);
        sb.Append('[').Append(Ascii(sdId, 32));
        foreach ((string key, string value) in evt.StructuredData)
        {
            // Entries with a blank key or an empty value are dropped; if every entry is dropped,
            // the element is still written as a bare "[id]".
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrEmpty(value))
            {
                continue;
            }
            sb.Append(' ').Append(ParamName(key)).Append("=\"").Append(EscapeSdParam(value)).Append('"');
        }
        sb.Append(']');
        return sb.ToString();
    }

    // ---------- RFC 3164 ----------

    private static string FormatRfc3164(SyslogSettings settings, SyslogEvent evt, string hostname, int procId, int pri)
    {
        // Unlike the other two formats, RFC 3164 uses the host's local time and carries no year or
        // zone.
        DateTimeOffset local = evt.Timestamp.ToLocalTime();

        // TIMESTAMP: "Mmm dd hh:mm:ss" with the day space-padded (so single-digit days are " 9", not "09").
        string month = local.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture);
        string day = local.Day.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(2, ' ');
        string time = local.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        // RFC 3164 has no MSGID slot; prefix the message body with the event id so the action is
        // still greppable. TAG is app[pid]:
        string body = string.IsNullOrWhiteSpace(evt.MsgId) ? SingleLine(evt.Message) : $"{Ascii(evt.MsgId, 32)} {SingleLine(evt.Message)}";

        // APP-NAME is clipped to 32 characters here against 48 in RFC 5424; a procId of 4120 gives
        // a TAG ending in "[4120]:".
        return $"<{pri}>{month} {day} {time} {Ascii(hostname, 255)} {Ascii(settings.AppName, 32)}[{procId}]: {body}";
    }

    // ---------- JSON ----------

    private static string FormatJson(SyslogSettings settings, SyslogEvent evt, string hostname, int procId, int pri, int facility)
    {
        // Hostname, app and msgId go in raw and JsonSerializer does the escaping; facility is
        // clamped so that it matches the PRI.
        var obj = new Dictionary<string, object?>
        {
            ["timestamp"] = evt.Timestamp.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["host"] = hostname,
            ["app"] = settings.AppName,
            ["pid"] = procId,
            ["stream"] = evt.Stream.ToString(),
            ["severity"] = evt.Severity.ToString(),
            ["facility"] = Clamp(facility, 0, 23),
            ["msgId"] = evt.MsgId,
            ["message"] = SingleLine(evt.Message),
        };

        if (evt.StructuredData is { Count: > 0 })
        {
            var data = new Dictionary<string, string>(evt.StructuredData.Count);
            foreach ((string key, string value) in evt.StructuredData)
            {
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrEmpty(value))
                {
                    // The indexer assignment means a later entry with the same key overwrites an
                    // earlier one instead of throwing.
                    data[key] = value;
                }
            }
            if (data.Count > 0)
            {
                obj["data"] = data;
            }
        }

        string json = JsonSerializer.Serialize(obj);
        // With JsonIncludePriHeader set, "<pri>" is prepended so receivers that expect a syslog
        // PRI can still read the priority.
        return settings.JsonIncludePriHeader ? $"<{pri}>{json}" : json;
    }

    // ---------- helpers ----------

    /// <summary>Collapses CR/LF/control chars to spaces and truncates so one event is one record.</summary>
    private static string SingleLine(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return Nil;
        }
        var sb = new StringBuilder(Math.Min(message.Length, MaxMessageChars) + 16);
        foreach (char c in message)
        {
            // The limit is checked before each character is appended, so a 7000-character message
            // keeps 6000 characters plus the marker, while a message of exactly 6000 is kept whole
            // with no marker.
            if (sb.Length >= MaxMessageChars)
            {
                sb.Append("…[truncated]");
                break;
            }
            // Every control character becomes a space, tabs included, not just CR and LF.
            sb.Append(char.IsControl(c) ? ' ' : c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps a header token free of spaces, tabs and control chars (each becomes '_'), and clips the
    /// value to <paramref name="maxLength"/>. Empty/whitespace maps to the NILVALUE.
    /// </summary>
    private static string Ascii(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Nil;
        }
        var sb = new StringBuilder(Math.Min(value.Length, maxLength));
        foreach (char c in value)
        {
            if (sb.Length >= maxLength)
            {
                break;
            }
            // A space (or other control char) in a header token would split
            // TIMESTAMP/HOSTNAME/APP-NAME/PROCID/MSGID into the wrong columns.
            sb.Append(char.IsControl(c) || c == ' ' || c == '\t' ? '_' : c);
        }
        return sb.Length == 0 ? Nil : sb.ToString();
    }

    /// <summary>SD-PARAM NAME is restricted to printable ASCII excluding = SP ] " (RFC 5424 §6.3.3).</summary>
    private static string ParamName(string key)
    {
        var sb = new StringBuilder(key.Length);
        foreach (char c in key)
        {
            // Characters above 126 are also replaced, so each non-ASCII letter in a key becomes an
            // underscore.
            sb.Append(c is ' ' or '"' or '=' or ']' || char.IsControl(c) || c > 126 ? '_' : c);
        }
        return sb.Length == 0 ? "param" : sb.ToString();
    }

    /// <summary>SD-PARAM VALUE escapes \ " ] (RFC 5424 §6.3.3); controls collapse to a space.</summary>
    private static string EscapeSdParam(string value)
    {
        var sb = new StringBuilder(value.Length + 8);
        foreach (char c in value)
        {
            // The cap measures the escaped output, so a value made only of quotes reaches it after
            // about 512 input characters; the result can end at 1025 when the last escape adds two
            // characters.
            if (sb.Length >= 1024) // keep one pathological value from bloating the record
            {
                break;
            }
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case ']':
                    sb.Append("\\]");
                    break;
                default:
                    sb.Append(char.IsControl(c) ? ' ' : c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Values below the range become min and values above it become max; for example, Clamp(-1, 0,
    /// 23) is 0.
    /// </summary>
    private static int Clamp(int value, int min, int max) =>
        value < min ? min : value > max ? max : value;
}
