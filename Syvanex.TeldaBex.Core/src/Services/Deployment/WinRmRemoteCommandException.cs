/*
 * Exception thrown by InvokeAsync when a remote command exits non-zero; its message gives a
 * cleaned summary, while the properties keep the exit code and the raw, untrimmed stdout and
 * stderr.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Remote command finished but exited non‑zero. Carries the exit code, stdout
/// and stderr separately so callers can be lenient on known‑harmless stderr
/// (e.g. <c>GlobalAssemblyCache</c> warnings) while still surfacing
/// real errors.
/// </summary>
internal sealed class WinRmRemoteCommandException(string message, int exitCode, string stdout, string stderr)
    : Exception(message)
{
    public int ExitCode { get; } = exitCode;
    public string StdOut { get; } = stdout;
    public string StdErr { get; } = stderr;
}
