/*
 * Restarts the server's own service so that listener changes take effect; WindowsServiceRestarter
 * implements it.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Schedules a restart of this server's service.</summary>
public interface IServiceRestarter
{
    string ServiceName { get; }
    bool CanRestart { get; }
    void ScheduleRestart(TimeSpan delay);
}
