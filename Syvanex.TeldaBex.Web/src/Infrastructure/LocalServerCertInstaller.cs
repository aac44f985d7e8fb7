/*
 * Connects Core's deployment code to the web host. InstallAsync reads the leaf details from the
 * PFX, then passes the PFX to IServerTlsCertificateService from a short-lived scope so the live
 * listener's certificate is swapped. It reports the outcome as a LocalServerCertInstallResult.
 * GetServedThumbprint reads the holder to tell which leaf is being served now. Every failure,
 * including cancellation, comes back as a failed result rather than an exception.
 */
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Installs a certificate as this console's own TLS certificate, keeping
/// <c>TeldaBex.Core</c> unaware of hosting or the HTTPS listener.
/// </summary>
/// <param name="scopeFactory">Resolves the <see cref="IServerTlsCertificateService"/>,
/// which swaps the live listener's certificate.</param>
/// <param name="holder">The leaf the live listener is serving.</param>
public sealed class LocalServerCertInstaller(
    IServiceScopeFactory scopeFactory,
    ServerCertificateHolder holder,
    ILogger<LocalServerCertInstaller> logger) : ILocalServerCertInstaller
{
    /// <summary>The thumbprint the live listener is serving.</summary>
    public string? GetServedThumbprint() => holder.Leaf?.Thumbprint;

    /// <inheritdoc />
    public async Task<LocalServerCertInstallResult> InstallAsync(byte[] pfxBytes, string pfxPassword, CancellationToken ct = default)
    {
        try
        {
            // Read before applying, so the thumbprint for the log and the result comes from the
            // same bytes. If info is null the install still proceeds and the thumbprint is
            // reported as unknown.
            var info = TlsCertificateManager.ReadLeafInfo(pfxBytes, pfxPassword);
            using var scope = scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IServerTlsCertificateService>()
                .ApplyPfxAsync(pfxBytes, pfxPassword, TlsCertSource.Deployment, "deployment", ct);

            var thumbprint = info?.Thumbprint;
            logger.LogInformation("Installed certificate {Thumbprint} as this server's TLS certificate (hot-swapped on the live listener)",
                thumbprint ?? "(unknown)");
            return new LocalServerCertInstallResult(true, thumbprint, null, false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set this server's own TLS certificate");
            // The exception message is passed through to the caller inside the error text, and the
            // thumbprint is null.
            return new LocalServerCertInstallResult(
                false, null, "Could not set the server's TLS certificate: " + ex.Message, false);
        }
    }
}
