/*
 * When the agent group asks for WinRM over HTTPS, points the machine's WinRM HTTPS listener at the
 * newly active certificate (creating the listener if there is none) and reports whether that
 * worked. Without the setting it does nothing and reports false.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Windows.Platform;

/// <summary>Rebinds the WinRM HTTPS listener to the active machine certificate.</summary>
[SupportedOSPlatform("windows")]
public sealed class WinRmHttpsCertificateHook : IActiveCertificateHook
{
    private const string Listener = "winrm/config/Listener?Address=*+Transport=HTTPS";
    private static readonly string WinRm = Path.Combine(Environment.SystemDirectory, "winrm.cmd");

    private readonly IAgentSettingsProvider _settings;
    private readonly IHardwareInfoProvider _hardware;
    private readonly IProcessRunner _runner;
    private readonly ILogger<WinRmHttpsCertificateHook> _logger;

    public WinRmHttpsCertificateHook(IAgentSettingsProvider settings, IHardwareInfoProvider hardware,
        IProcessRunner runner, ILogger<WinRmHttpsCertificateHook> logger)
    {
        _settings = settings;
        _hardware = hardware;
        _runner = runner;
        _logger = logger;
    }

    public async Task<bool> OnActiveCertificateChangedAsync(string thumbprint, CancellationToken ct = default)
    {
        if (!_settings.Current.EnableWinRmHttps)
        {
            _logger.LogDebug("Active machine cert is now {Thumbprint}; WinRM HTTPS is not enabled for this agent group.", thumbprint);
            return false;
        }

        var value = $"@{{Hostname=\"{_hardware.Fqdn}\";CertificateThumbprint=\"{thumbprint}\"}}";
        var r = await _runner.RunAsync(WinRm, ["set", Listener, value], ct: ct);
        if (!r.Success)
        {
            r = await _runner.RunAsync(WinRm, ["create", Listener, value], ct: ct);
        }

        if (r.Success)
        {
            _logger.LogInformation("WinRM HTTPS listener now uses certificate {Thumbprint}.", thumbprint);
        }
        else
        {
            _logger.LogWarning("Could not bind the WinRM HTTPS listener to {Thumbprint} (exit {Exit}): {Err}",
                thumbprint, r.ExitCode, (r.StdErr + r.StdOut).Trim());
        }
        return r.Success;
    }
}
