/*
 * Adapts WinRmHelper's script call to IRemoteScriptRunner by passing the credential's username and
 * password and copying stdout, stderr and exit code into a RemoteScriptResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>
/// Runs a small PowerShell script on one host over WinRM. A thin adapter on the existing
/// <see cref="WinRmHelper"/>.
/// </summary>
public sealed class WinRmScriptRunner : IRemoteScriptRunner
{
    public async Task<RemoteScriptResult> RunAsync(string host, int port, bool ignoreCertErrors, AgentPushCredential credential, string script, TimeSpan timeout, CancellationToken ct)
    {
        // Port, certificate-error handling, timeout and cancellation pass straight through, with
        // no retries or error mapping here.
        var result = await WinRmHelper.InvokeWithResultAsync(host, port, ignoreCertErrors, credential.Username, credential.Password, script, timeout, ct);
        return new RemoteScriptResult(result.StdOut, result.StdErr, result.ExitCode);
    }
}
