/*
 * Answers every push request with a fixed "not supported" outcome and never contacts the host:
 * preflight reports Failed and install reports failure with no MSI exit code, both carrying the
 * same Reason text.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>
/// The transport when this server cannot drive WMI/SMB — i.e. anywhere but Windows. It reports "not
/// supported" rather than failing oddly, so on Linux/Docker the agent-push UI is cleanly unavailable.
/// </summary>
public sealed class UnsupportedAgentPushTransport : IAgentPushTransport
{
    private const string Reason =
        "Agent push deployment runs over WMI and SMB, which this server process cannot use (it is only available when Syvanex TeldaBex runs on Windows).";

    /// <summary>
    /// Always false, so this transport never claims it can push.
    /// </summary>
    public bool IsSupported => false;

    public Task<PushPreflight> PreflightAsync(string host, AgentPushCredential credential, CancellationToken ct = default)
        => Task.FromResult(new PushPreflight(host, PushPreflightStatus.Failed, null, null, Reason, null));

    /// <summary>
    /// Returns an already-completed task and ignores the host, credential and payload.
    /// </summary>
    public Task<AgentPushResult> InstallAsync(string host, AgentPushCredential credential, AgentPushPayload payload, CancellationToken ct = default)
        => Task.FromResult(new AgentPushResult(false, null, Reason));
}
