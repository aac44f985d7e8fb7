namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// The outcome of binding a pushed public certificate as this server's own TLS server certificate:
/// whether it succeeded, the fingerprint involved, and a human-readable reason when it didn't.
/// </summary>
/// <param name="Succeeded">
/// Whether the new certificate is now active. Callers must check this rather than assuming the push
/// itself was enough.
/// </param>
/// <param name="Thumbprint">
/// The thumbprint now installed, or the thumbprint that could not be bound. May be null when this
/// host can't bind a server certificate at all.
/// </param>
/// <param name="ErrorMessage">
/// Why the bind failed.
/// </param>
/// <param name="RequiresRestart">
/// True when the certificate was bound, but an already-running process doesn't pick up the change
/// until it's restarted.
/// </param>
public sealed record LocalServerCertInstallResult(
    bool Succeeded,
    string Thumbprint,
    string ErrorMessage,
    bool RequiresRestart = false);

/// <summary>
/// No-op <see cref="ILocalServerCertInstaller"/> for hosts with no way to bind a consuming
/// server's own TLS certificate. Reports failure cleanly instead of throwing.
/// </summary>
public sealed class UnsupportedLocalServerCertInstaller : ILocalServerCertInstaller
{
    /// <inheritdoc />
    public Task<LocalServerCertInstallResult> InstallAsync(byte[] pfxBytes, string pfxPassword, CancellationToken ct = default) =>
        Task.FromResult(new LocalServerCertInstallResult(
            Succeeded: false,
            Thumbprint: null,
            ErrorMessage: "Setting this server's own TLS certificate is not supported in this host process.",
            RequiresRestart: false));

    /// <inheritdoc />
    public string? GetServedThumbprint() => null;
}
