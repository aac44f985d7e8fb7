/*
 * Decides on each scheduler tick whether an already-due certificate may be deployed to a target
 * that has a weekly window. The settings record holds a seven-bit weekday mask, a local minute of
 * day, a timezone id and a catch-up allowance in hours. Evaluate validates these settings, then
 * finds the latest window at or before now and the next one after now, turning each local
 * wall-clock time into UTC through ToUtc. A window that opened after the due time and is still
 * within the allowance yields a deploy verdict; otherwise the verdict says why it waits and when
 * the next window opens.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// The scheduled-deployment window.
///
/// <para>A target with no window configured behaves exactly as it always did: the due certificate is
/// pushed on the next scheduler tick. A target with a window defers a due certificate until that window
/// opens; a window that opened longer ago than the catch-up allowance counts as missed, and the next
/// window is awaited. Renewal itself is never deferred — only the deployment of an already-issued
/// certificate is timed.</para>
/// </summary>
public sealed record DeploymentScheduleSettings(
    bool Enabled,
    int DaysOfWeekMask,
    int TimeOfDayMinutes,
    string TimeZoneId,
    int CatchUpHours)
{
    /// <summary>Bit for <see cref="DayOfWeek"/> (Sunday = 0 … Saturday = 6); matches the stored mask.</summary>
    public static int Bit(DayOfWeek d) => 1 << (int)d;

    /// <summary>
    /// Example: a mask of 0b0100010 (34) includes Monday (bit 1) and Friday (bit 5) and no other
    /// day.
    /// </summary>
    public bool Includes(DayOfWeek d) => (DaysOfWeekMask & Bit(d)) != 0;

    /// <summary>
    /// This is 127, bits 0–6; the checks against it ignore any mask bits above Saturday.
    /// </summary>
    public const int AllDays = 0b1111111;

    /// <summary>True when the window can actually open on some day.</summary>
    public bool IsUsable => !Enabled || (DaysOfWeekMask & AllDays) != 0;
}

public enum DeploymentScheduleDecision
{
    /// <summary>No window is configured; the deployment runs as soon as the certificate is due.</summary>
    DeployImmediately,

    /// <summary>The deployment may run this tick.</summary>
    DeployNow,

    /// <summary>A deployment window is configured and is waiting for its next occurrence.</summary>
    Waiting,

    /// <summary>The window opened after the certificate became due, but longer ago than the catch-up
    /// allowance; the next occurrence is awaited.</summary>
    MissedWindow,

    /// <summary>The window references a timezone this host does not know, checks Enabled with zero days
    /// selected, or has an out-of-range time — no valid occurrence can ever be found.</summary>
    Unusable,
}

/// <summary>
/// NextWindowUtc is null for DeployImmediately and Unusable, and also whenever the forward search
/// finds nothing; Reason is a readable sentence built for each decision.
/// </summary>
public sealed record DeploymentScheduleVerdict(
    DeploymentScheduleDecision Decision,
    DateTime? NextWindowUtc,
    string Reason)
{
    /// <summary>
    /// Waiting, MissedWindow and Unusable all hold the deployment back.
    /// </summary>
    public bool ShouldDeploy => Decision is DeploymentScheduleDecision.DeployImmediately
        or DeploymentScheduleDecision.DeployNow;
}

/// <summary>
/// Stateless: the clock reading is passed in, so the same settings and times always give the same
/// verdict on a given host.
/// </summary>
public static class DeploymentScheduleEvaluator
{
    /// <summary>
    /// Decides whether a due certificate may be deployed at <paramref name="nowUtc"/>.
    /// </summary>
    /// <param name="schedule">The target's window, or an inert <see cref="DeploymentScheduleSettings"/>
    /// whose <c>Enabled</c> is false for a target that has none.</param>
    /// <param name="dueSinceUtc">When the certificate became due (the marker read by the scheduler's
    /// comparison). Used to tell a new renewal apart from one that has merely been waiting.</param>
    /// <param name="nowUtc">The clock reading for this tick.</param>
    public static DeploymentScheduleVerdict Evaluate(
        DeploymentScheduleSettings schedule,
        DateTime dueSinceUtc,
        DateTime nowUtc)
    {
        // A disabled window returns before any validation, so a disabled record with a bad
        // timezone or an empty mask still deploys immediately.
        if (!schedule.Enabled)
        {
            return new DeploymentScheduleVerdict(
                DeploymentScheduleDecision.DeployImmediately,
                null,
                "No deployment window is configured, so the certificate is deployed as soon as it renews.");
        }

        // Validation order decides only which Reason is reported: an empty mask is reported before
        // an unknown timezone or a bad time.
        if ((schedule.DaysOfWeekMask & DeploymentScheduleSettings.AllDays) == 0)
        {
            return new DeploymentScheduleVerdict(
                DeploymentScheduleDecision.Unusable,
                null,
                "The deployment window has no days selected, so it can never run.");
        }

        if (!TryGetTimeZone(schedule.TimeZoneId, out var tz))
        {
            return new DeploymentScheduleVerdict(
                DeploymentScheduleDecision.Unusable,
                null,
                $"The deployment window's timezone '{schedule.TimeZoneId}' is not known to this server.");
        }

        // The range 0–1439 covers 00:00 to 23:59; for example, 90 means 01:30 local time.
        if (schedule.TimeOfDayMinutes is < 0 or > 1439)
        {
            return new DeploymentScheduleVerdict(
                DeploymentScheduleDecision.Unusable,
                null,
                "The deployment window's time of day is out of range.");
        }

        var lastWindowUtc = LastOccurrenceAtOrBefore(schedule, tz, nowUtc);
        var nextWindowUtc = NextOccurrenceAfter(schedule, tz, nowUtc);

        // Did the most recent window open after the certificate became due? If so, deploy while that
        // window is still inside the catch-up allowance; otherwise it is missed and the next one awaited.
        if (lastWindowUtc is { } window && window >= dueSinceUtc)
        {
            // Worked example: window Monday 02:00 UTC, allowance 6h, due since Sunday 10:00. At
            // Monday 05:00 the last window is Monday 02:00, which is after the due time, and its
            // age is 3h, so the verdict is DeployNow. At Monday 09:00 the age is 7h, so the
            // verdict is MissedWindow. Had the certificate become due at Monday 03:00, that window
            // would predate it and the verdict would be Waiting.
            var age = nowUtc - window;
            // A negative allowance is clamped to zero, which then allows deployment only on a tick
            // that falls exactly at the window instant.
            if (age <= TimeSpan.FromHours(Math.Max(0, schedule.CatchUpHours)))
            {
                return new DeploymentScheduleVerdict(
                    DeploymentScheduleDecision.DeployNow,
                    nextWindowUtc,
                    $"The deployment window opened at {window:u} and the certificate has not been deployed yet.");
            }

            return new DeploymentScheduleVerdict(
                DeploymentScheduleDecision.MissedWindow,
                nextWindowUtc,
                $"The deployment window at {window:u} was missed by {age.TotalHours:F1}h, which is beyond the " +
                $"{schedule.CatchUpHours}h catch-up allowance. Waiting for the next window.");
        }

        // Reached when no earlier window falls inside the search range, or when the last one
        // opened before the certificate became due.
        return new DeploymentScheduleVerdict(
            DeploymentScheduleDecision.Waiting,
            nextWindowUtc,
            nextWindowUtc is { } next ? $"Waiting for the next deployment window at {next:u}." : "Waiting for the next deployment window.");
    }

    /// <summary>
    /// The next window occurrence strictly after <paramref name="afterUtc"/>, searching up to eight days
    /// ahead. Null only when nothing is selected, which <see cref="Evaluate"/> reports as Unusable.
    /// </summary>
    public static DateTime? NextOccurrenceAfter(
        DeploymentScheduleSettings schedule,
        TimeZoneInfo tz,
        DateTime afterUtc)
    {
        // The search walks local calendar days in the target's zone, so the weekday test uses the
        // zone's date, not the UTC date.
        var localStart = TimeZoneInfo.ConvertTimeFromUtc(afterUtc, tz);
        // Offsets 0 to 8 cover today's slot plus more than a full week, so when any day is
        // selected a match is found unless ToUtc fails for every candidate.
        for (var offset = 0; offset <= 8; offset++)
        {
            var day = localStart.Date.AddDays(offset);
            if (!schedule.Includes(day.DayOfWeek))
            {
                continue;
            }

            // Strictly greater: a window exactly at afterUtc is found instead by
            // LastOccurrenceAtOrBefore, so a tick that lands on the window deploys.
            if (ToUtc(day, schedule.TimeOfDayMinutes, tz) is { } utc && utc > afterUtc)
            {
                return utc;
            }
        }

        return null;
    }

    /// <summary>The most recent occurrence at or before <paramref name="atUtc"/>.</summary>
    public static DateTime? LastOccurrenceAtOrBefore(
        DeploymentScheduleSettings schedule,
        TimeZoneInfo tz,
        DateTime atUtc)
    {
        var localStart = TimeZoneInfo.ConvertTimeFromUtc(atUtc, tz);
        // Walks backwards over the same nine-day span, starting with today's slot, which counts
        // only if it has already passed.
        for (var offset = 0; offset <= 8; offset++)
        {
            var day = localStart.Date.AddDays(-offset);
            if (!schedule.Includes(day.DayOfWeek))
            {
                continue;
            }

            if (ToUtc(day, schedule.TimeOfDayMinutes, tz) is { } utc && utc <= atUtc)
            {
                return utc;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves a local date plus minutes-since-midnight to UTC. Daylight-saving edge cases do not
    /// throw: a time that does not exist rolls forward to the first valid minute after it, while a time
    /// that occurs twice takes the earlier occurrence.
    /// </summary>
    private static DateTime? ToUtc(DateTime localDate, int minutes, TimeZoneInfo tz)
    {
        // The minutes are added to the bare date and the kind is forced to Unspecified, so the
        // value is read purely as wall-clock time in tz.
        var unspecified = DateTime.SpecifyKind(localDate.Date.AddMinutes(minutes), DateTimeKind.Unspecified);
        if (tz.IsInvalidTime(unspecified))
        {
            // Example: in a zone that jumps from 02:00 to 03:00, a 02:30 window first becomes
            // valid at 03:00 local, 30 steps later. If no valid minute appears within 180 steps,
            // the occurrence is treated as absent.
            for (var forward = 1; forward <= 180; forward++)
            {
                var candidate = unspecified.AddMinutes(forward);
                if (!tz.IsInvalidTime(candidate))
                {
                    return TimeZoneInfo.ConvertTimeToUtc(candidate, tz);
                }
            }

            return null;
        }

        if (tz.IsAmbiguousTime(unspecified))
        {
            // For a repeated hour, the larger offset gives the earlier instant. For 01:30 with
            // offsets +1h and +0h, the candidates are 00:30 and 01:30 UTC, and 00:30 is chosen.
            var latestOffset = tz.GetAmbiguousTimeOffsets(unspecified).Max();
            return DateTime.SpecifyKind(unspecified - latestOffset, DateTimeKind.Utc);
        }

        return TimeZoneInfo.ConvertTimeToUtc(unspecified, tz);
    }

    /// <summary>
    /// Resolves a timezone by either an IANA id (<c>Europe/London</c>) or a Windows id
    /// (<c>GMT Standard Time</c>), so a window written under one platform still resolves on the other.
    /// </summary>
    public static bool TryGetTimeZone(string? id, out TimeZoneInfo tz)
    {
        // tz is set to UTC first so the out parameter is assigned on every failure path; callers
        // must check the return value before relying on it.
        tz = TimeZoneInfo.Utc;
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        try
        {
            tz = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (TimeZoneNotFoundException) { }
        catch (InvalidTimeZoneException) { }

        // If the direct lookup fails, the id is converted from IANA to Windows form and then from
        // Windows to IANA form, so either spelling can match the host's timezone data.
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windowsId) && windowsId is not null)
        {
            try
            {
                tz = TimeZoneInfo.FindSystemTimeZoneById(windowsId);
                return true;
            }
            catch { }
        }

        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId) && ianaId is not null)
        {
            try
            {
                tz = TimeZoneInfo.FindSystemTimeZoneById(ianaId);
                return true;
            }
            catch { }
        }

        return false;
    }
}
