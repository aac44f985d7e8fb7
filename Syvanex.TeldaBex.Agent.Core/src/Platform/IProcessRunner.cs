/*
 * Runs an executable with an argument list and optional stdin text.
 */
namespace Syvanex.TeldaBex.Agent.Core.Platform;

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> args, string? stdin = null, CancellationToken ct = default);
}
