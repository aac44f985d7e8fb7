/*
 * Implements the active-certificate hook on macOS by logging the new thumbprint at debug level and
 * always reporting false, without rebinding anything.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Platform;

/// <summary>
/// Default <see cref="IActiveCertificateHook"/> for macOS.
/// </summary>
/// <remarks>
/// No certificate consumer is rebound on rotation. The hook only logs the change and reports
/// <c>false</c>.
/// </remarks>
[SupportedOSPlatform("macos")]
public sealed class NoOpActiveCertificateHook : IActiveCertificateHook
{
    private readonly ILogger<NoOpActiveCertificateHook> _logger;

    public NoOpActiveCertificateHook(ILogger<NoOpActiveCertificateHook> logger)
    {
        _logger = logger;
    }

    public Task<bool> OnActiveCertificateChangedAsync(string thumbprint, CancellationToken ct = default)
    {
        _logger.LogDebug("Active machine cert is now {Thumbprint}; no macOS cert-consumer rebind configured (no-op).", thumbprint);
        // Returns an already completed task; nothing is awaited.
        return Task.FromResult(false);
    }
}
