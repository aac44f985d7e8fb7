/*
 * Restarts this app's own Windows service on an operator's request by launching a hidden cmd.exe
 * that waits, then runs net stop and net start on the service name. ScheduleRestart returns as
 * soon as cmd.exe starts, and the wait and restart happen in that child.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Production <see cref="IServiceRestarter"/>: on Windows, spawns a hidden cmd.exe that waits out
/// the delay and then stops + starts the TeldaBex Windows service - <c>net stop</c> sends the SCM
/// stop and <c>net start</c> brings it back with the freshly applied configuration.
/// On other platforms a restart is not supported and <see cref="ScheduleRestart"/> throws.
/// </summary>
public sealed class WindowsServiceRestarter : IServiceRestarter
{
    private const string WindowsServiceName = "Syvanex TeldaBex Web";

    private readonly ILogger<WindowsServiceRestarter> _logger;

    public WindowsServiceRestarter(ILogger<WindowsServiceRestarter> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public string ServiceName => WindowsServiceName;

    /// <inheritdoc />
    public bool CanRestart => OperatingSystem.IsWindows();

    /// <inheritdoc />
    public void ScheduleRestart(TimeSpan delay)
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("Service restart is only supported on Windows.");

        // ping waits about one second between echoes, which gives the delay.
        var seconds = Math.Clamp((int)Math.Ceiling(delay.TotalSeconds), 1, 60);
        var service = ServiceName;
        // ping -n N sends N echoes about a second apart, so seconds + 1 gives roughly the wanted
        // delay: 2.3 s rounds up to 3 and runs ping -n 4, while a zero delay is clamped to 1. Each
        // & runs the next command whatever the previous result was.
        var arguments = $"/c ping -n {seconds + 1} 127.0.0.1 >NUL & net stop \"{service}\" & net start \"{service}\"";

        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        _logger.LogWarning("Operator-initiated restart of the '{Service}' service in {Seconds}s.", service, seconds);
        Process.Start(psi);
    }
}
