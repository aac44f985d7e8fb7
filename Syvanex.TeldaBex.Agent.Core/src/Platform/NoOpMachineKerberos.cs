/*
 * Used when Kerberos client auth is off: PrepareAsync returns an already completed true and does
 * nothing else.
 */
namespace Syvanex.TeldaBex.Agent.Core.Platform;

/// <summary>
/// Default <see cref="IMachineKerberos"/> used when the host does not opt into
/// Kerberos TLS client auth. No-op — no <c>kinit</c>, no refresh, no background work.
/// </summary>
public sealed class NoOpMachineKerberos : IMachineKerberos
{
    public Task<bool> PrepareAsync(CancellationToken ct = default) => Task.FromResult(true);
}
