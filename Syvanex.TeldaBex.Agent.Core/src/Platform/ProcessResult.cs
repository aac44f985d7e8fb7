/*
 * Exit code and captured output of one process run; both output strings are never null.
 */
namespace Syvanex.TeldaBex.Agent.Core.Platform;

public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Success => ExitCode == 0;
}
