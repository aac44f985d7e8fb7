/*
 * Callback taking the new active certificate's thumbprint and returning a bool.
 */
namespace Syvanex.TeldaBex.Agent.Core.Platform;

public interface IActiveCertificateHook
{
    Task<bool> OnActiveCertificateChangedAsync(string thumbprint, CancellationToken ct = default);
}
