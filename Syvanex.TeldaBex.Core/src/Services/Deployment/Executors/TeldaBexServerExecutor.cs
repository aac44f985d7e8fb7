/*
 * Installs a deployed certificate as the HTTPS certificate of the host running TeldaBex, in process
 * and without WinRM. ExecuteAsync rejects empty PFX material, repackages it under a transient
 * password and hands it to ILocalServerCertInstaller. It then turns the installer's result into an
 * ExecutorResult whose summary says whether a service restart is still needed. All failures,
 * including thrown ones, come back as failed results.
 */
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to the server TeldaBex itself runs on. The "agent" here is
/// in-process — no WinRM round-trip — because TeldaBex already holds the PFX and the
/// code to act on its own host.
/// </summary>
/// <remarks>
/// Delegates to <see cref="ILocalServerCertInstaller"/>, which installs the certificate as
/// this server's HTTPS certificate and reports whether a restart is needed to bind it.
/// </remarks>
internal sealed class TeldaBexServerExecutor(
    ILocalServerCertInstaller installer,
    ILogger<TeldaBexServerExecutor> logger) : IDeploymentExecutor
{
    private readonly ILocalServerCertInstaller _installer = installer;
    private readonly ILogger<TeldaBexServerExecutor> _logger = logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.TeldaBexServer;
    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        // An empty PFX leaves no private key to install, so this returns before any PFX building
        // or installer call.
        if (material.PfxBytes.Length == 0)
        {
            return new ExecutorResult(
                Succeeded: false,
                ErrorMessage: "No PFX material available for the selected certificate.",
                Notes: null);
        }

        try
        {
            // The PFX is repackaged here with a password that is returned through the out
            // parameter and passed to the installer with the bytes. A throw from this step is
            // caught below.
            var pfxBytes = DeploymentPfx.BuildPasswordProtected(material, out var transientPwd,
                "No PFX available — deploying this server's own TLS certificate requires the private key.");

            var result = await _installer.InstallAsync(pfxBytes, transientPwd, ct);
            if (!result.Succeeded)
            {
                _logger.LogError("TeldaBexServer deployment failed: {Error}", result.ErrorMessage);
                // A failed install falls back to a generic message when the installer supplies
                // none.
                return new ExecutorResult(
                    Succeeded: false,
                    ErrorMessage: result.ErrorMessage ?? "Failed to set the server's own TLS certificate.",
                    Notes: null);
            }

            _logger.LogInformation(
                "TeldaBexServer deployment installed cert {Thumbprint} as the server's own TLS certificate",
                result.Thumbprint);

            // Tell the operator whether a restart is needed or the new cert is already served
            // on new TLS connections.
            var summary =
                $"Installed {material.CommonName} ({material.Thumbprint[..Math.Min(12, material.Thumbprint.Length)]}…) " +
                "as this server's HTTPS certificate. " +
                (result.RequiresRestart
                    ? "Restart the Syvanex TeldaBex service to bind the new certificate on the HTTPS listener."
                    : "The new certificate is now served on new TLS connections — if your browser reuses a kept-alive connection, open a new tab or reload after a moment to see it.");

            // Success is always true here, since a failed install returned above. The summary
            // shows at most 12 thumbprint characters: a 40-character thumbprint shows its first 12
            // followed by an ellipsis, while a shorter one is shown whole without the slice going
            // out of range.
            return new ExecutorResult(Succeeded: result.Succeeded, ErrorMessage: null, Notes: summary);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged and returned as a failure instead
            // of propagating.
            _logger.LogError(ex, "TeldaBexServer deployment threw unexpectedly");
            return new ExecutorResult(
                Succeeded: false,
                ErrorMessage: $"Failed to set the server's own TLS certificate: {ex.Message}",
                Notes: null);
        }
    }
}
