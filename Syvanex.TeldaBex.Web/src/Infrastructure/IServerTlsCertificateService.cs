/*
 * The operations on the HTTPS listener's own certificate that startup and the settings endpoints
 * call; ServerTlsCertificateService implements them.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Provisions, replaces and describes the server's own TLS certificate.</summary>
public interface IServerTlsCertificateService
{
    Task<bool> InitializeAsync(int effectiveHttpPort, int effectiveHttpsPort, string? fallbackFqdn = null, CancellationToken ct = default);
    Task ApplyPfxAsync(byte[] pfxBytes, string? password, TlsCertSource source, string actor, CancellationToken ct = default);
    Task RegenerateSelfSignedAsync(string actor, CancellationToken ct = default);
    Task<bool> EnsureSelfSignedMatchesAsync(string? fqdn, string actor, CancellationToken ct = default);
    TlsLeafInfo? GetCurrentInfo();
}
