namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Schedule definition supplied by client changes.
/// </summary>
/// <param name="Enabled">Whether scheduled runs are enabled.</param>
/// <param name="DaysOfWeekMask">Bit mask of days enabled.</param>
/// <param name="TimeOfDayMinutes">Minutes after midnight.</param>
/// <param name="TimeZoneId">Schedule time zone identifier.</param>
/// <param name="CatchUpHours">Catch-up window in hours.</param>
internal sealed record DeploymentScheduleRequest(
    bool Enabled,
    int DaysOfWeekMask,
    int TimeOfDayMinutes,
    string TimeZoneId,
    int CatchUpHours);
