/*
 * A way to push the Windows agent to a remote machine: preflight checks what a push would find,
 * install copies the MSI and runs it. IsSupported is false where this server cannot push at all.
 */
namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

public interface IAgentPushTransport
{
    bool IsSupported { get; }

    Task<PushPreflight> PreflightAsync(string host, AgentPushCredential credential, CancellationToken ct = default);

    Task<AgentPushResult> InstallAsync(string host, AgentPushCredential credential, AgentPushPayload payload, CancellationToken ct = default);
}
