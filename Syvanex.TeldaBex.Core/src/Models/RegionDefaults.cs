/*
 * Supplies the appliance's fallback time zone and date/time presentation, detected from the host
 * or checked from input. Detect takes the host zone and culture and maps each field separately.
 * The zone becomes an IANA id that DeploymentScheduleEvaluator.TryGetTimeZone can resolve. The
 * culture name must pass the locale-tag check, so the invariant culture's empty name gives null.
 * The short date and time patterns become names from DateFormats and TimeFormats. A field that
 * cannot be mapped stays null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// The appliance's regional defaults — the time zone and date/time presentation the UI falls back on
/// for an account with no "My preferences" override. Optional throughout: a null field means "the
/// account (or the UI) has no opinion".
/// </summary>
public sealed record RegionDefaults(
    string? TimeZoneId,
    string? DateLocale,
    string? DateFormat,
    string? TimeFormat)
{
    /// <summary>
    /// The fixed choices the UI offers for <see cref="DateFormat"/> and <see cref="TimeFormat"/> — a
    /// fixed vocabulary rather than free text. What each renders depends on <see cref="DateLocale"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> DateFormats = ["DD/MM/YYYY", "MM/DD/YYYY", "YYYY-MM-DD", "D MMM YYYY", "MMMM D, YYYY"];
    public static readonly IReadOnlyList<string> TimeFormats = ["12h", "24h"];

    /// <summary>The BCP-47 subset accepted as a locale tag — language with optional subtags.</summary>
    private static readonly Regex LocaleTag = new("^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$", RegexOptions.Compiled);

    /// <summary>
    /// Windows time zone ids mapped to an IANA id here, used when the runtime's own conversion does
    /// not yield one.
    /// </summary>
    private static readonly Dictionary<string, string> WindowsZonesIcuLacks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["British Columbia Standard Time"] = "America/Vancouver",
        ["Alberta Standard Time"] = "America/Edmonton",
        ["Manitoba Standard Time"] = "America/Winnipeg",
        ["South Sudan Standard Time"] = "Africa/Juba",
        ["Kamchatka Standard Time"] = "Asia/Kamchatka",
        ["Mid-Atlantic Standard Time"] = "Atlantic/South_Georgia",
    };

    /// <summary>
    /// True when the defaults were last written by nobody, or by automated tasks recorded as
    /// system:&lt;task&gt;, rather than by a person.
    /// </summary>
    public static bool NeverSavedByPerson(string? updatedBy) =>
        string.IsNullOrWhiteSpace(updatedBy)
        || updatedBy.StartsWith("system:", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="tag"/> is an acceptable locale tag.</summary>
    public static bool IsValidLocale(string? tag) =>
        !string.IsNullOrEmpty(tag) && tag.Length <= 35 && LocaleTag.IsMatch(tag);

    /// <summary>
    /// The appliance host's own regional settings offered as UI defaults, mapped onward to an IANA
    /// zone, a BCP-47 locale, and the pattern *names* rather than literal date strings.
    /// </summary>
    public static RegionDefaults Detect() =>
        Detect(TimeZoneInfo.Local, CultureInfo.CurrentCulture);

    /// <summary>
    /// Seam for <see cref="Detect"/> — the host's zone and locale, parameterised so the mapping is
    /// testable without depending on the machine's own settings.
    /// </summary>
    public static RegionDefaults Detect(TimeZoneInfo zone, CultureInfo culture) =>
        new(
            TimeZoneId: ToIana(zone),
            DateLocale: culture.Name.Length > 0 && IsValidLocale(culture.Name) ? culture.Name : null,
            DateFormat: DateFormatOf(culture),
            TimeFormat: TimeFormatOf(culture));

    /// <summary>
    /// Maps a zone id onward to IANA. An id that cannot be mapped to a zone this platform resolves is
    /// offered as null rather than guessed at.
    /// </summary>
    private static string? ToIana(TimeZoneInfo zone)
    {
        var id = zone.Id;
        // UTC is answered directly, before any provider conversion is tried.
        if (string.Equals(id, "UTC", StringComparison.OrdinalIgnoreCase))
        {
            return "UTC";
        }
        // An id with a slash, such as "Europe/London", is taken to be IANA already and returned as
        // is, without the resolvability check used below.
        if (id.Contains('/'))
        {
            return id;
        }
        // Conversion can throw for some ids. The empty catch sends that case on to the local
        // table, just like an id that does not convert.
        try
        {
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) && !string.IsNullOrEmpty(iana))
            {
                // A converted id that this platform cannot resolve gives null at once; the local
                // table is not consulted.
                return DeploymentScheduleEvaluator.TryGetTimeZone(iana, out _) ? iana : null;
            }
        }
        catch
        {
            // Unknown to the provider is an answer, not a fault.
        }
        // Last resort: "Alberta Standard Time", for example, becomes "America/Edmonton" and is
        // kept only if it resolves here; otherwise the result is null.
        return WindowsZonesIcuLacks.TryGetValue(id, out var mapped) && DeploymentScheduleEvaluator.TryGetTimeZone(mapped, out _)
            ? mapped
            : null;
    }

    /// <summary>The date pattern's ordering as one of <see cref="DateFormats"/>, or null when unclear.</summary>
    private static string? DateFormatOf(CultureInfo culture)
    {
        // Only the first position of 'd', 'M' and 'y' in the short date pattern is used;
        // separators and repeat counts are ignored.
        var pattern = culture.DateTimeFormat.ShortDatePattern;
        var d = pattern.IndexOf('d');
        var m = pattern.IndexOf('M');
        var y = pattern.IndexOf('y');
        // A pattern missing day, month or year gives null.
        if (d < 0 || m < 0 || y < 0)
        {
            return null;
        }
        // When the year comes first, the result is ISO ordering whatever follows it, so
        // "yyyy/MM/dd" gives "YYYY-MM-DD".
        if (y < d && y < m)
        {
            return "YYYY-MM-DD";
        }
        // Otherwise the day-month order decides: "dd/MM/yyyy" gives "DD/MM/YYYY" and "M/d/yyyy"
        // gives "MM/DD/YYYY".
        return d < m ? "DD/MM/YYYY" : "MM/DD/YYYY";
    }

    /// <summary>The time pattern's band as one of <see cref="TimeFormats"/>, or null when unclear.</summary>
    private static string? TimeFormatOf(CultureInfo culture)
    {
        var pattern = culture.DateTimeFormat.ShortTimePattern;
        // 'H' is checked first, so a pattern holding both letters counts as 24h. "HH:mm" gives
        // "24h", "h:mm tt" gives "12h", and a pattern with neither gives null.
        return pattern.Contains('H') ? "24h" : pattern.Contains('h') ? "12h" : null;
    }
}
