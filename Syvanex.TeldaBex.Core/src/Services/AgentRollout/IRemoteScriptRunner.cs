/*
 * Runs a small PowerShell script on one host and returns what it printed and its exit code.
 */
namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

public interface IRemoteScriptRunner
{
    Task<RemoteScriptResult> RunAsync(string host, int port, bool useHttps, AgentPushCredential credential, string script, TimeSpan timeout, CancellationToken ct);
}
