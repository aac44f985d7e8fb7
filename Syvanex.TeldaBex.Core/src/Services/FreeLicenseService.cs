/*
 * Answers every license query with the free-tier constraints and completes key installs and resets
 * as no-ops.
 */
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// No-op implementation of <see cref="ILicenseService"/> that always reports the
/// free tier.
/// </summary>
public sealed class FreeLicenseService : ILicenseService
{
    public LicenseConstraints GetConstraints() => LicenseConstraints.Free;

    public Task<LicenseConstraints> ValidateAsync(CancellationToken ct = default) =>
        Task.FromResult(LicenseConstraints.Free);

    /// <summary>
    /// The key is ignored and nothing is stored, so GetConstraints keeps returning Free afterwards.
    /// </summary>
    public Task InstallKeyAsync(string licenseKey, CancellationToken ct = default) =>
        Task.CompletedTask;

    public Task ResetToFreeAsync(CancellationToken ct = default) =>
        Task.CompletedTask;
}
