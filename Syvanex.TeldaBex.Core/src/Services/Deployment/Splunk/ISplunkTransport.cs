/*
 * Runs Splunk scripts on the target and stages files there: over SSH on Linux, over WinRM on
 * Windows.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment.Splunk;

internal interface ISplunkTransport : IAsyncDisposable
{
    Task<string> RunAsync(string script, TimeSpan timeout, CancellationToken ct, bool isPrivileged = true);

    Task StageFilesAsync(string stagingDir, IReadOnlyList<(string remotePath, string content)> files, CancellationToken ct);
}
