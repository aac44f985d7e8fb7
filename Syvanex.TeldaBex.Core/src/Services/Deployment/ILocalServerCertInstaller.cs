/*
 * Binds a pushed certificate as this server's own TLS certificate. The web host supplies the real
 * installer; UnsupportedLocalServerCertInstaller stands in where no host can bind one.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment;

public interface ILocalServerCertInstaller
{
    Task<LocalServerCertInstallResult> InstallAsync(byte[] pfxBytes, string pfxPassword, CancellationToken ct = default);

    /// <summary>The thumbprint this server's HTTPS listener serves now, or null when unknown.</summary>
    string? GetServedThumbprint();
}
