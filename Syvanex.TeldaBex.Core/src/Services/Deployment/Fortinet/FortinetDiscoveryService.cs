/*
 * Performs read-only discovery for the generic Fortinet target. After the console is set to
 * standard output, get system status decides the platform. The platform then picks the
 * certificate-store path, the command that shows the management certificate, and the keyword it is
 * set under. The store listing and the management setting are read with those platform-specific
 * commands. A device that reports itself as a FortiGate still gets a full result, plus a warning
 * pointing to the FortiGate target type.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

/// <summary>What a discovery scan found on a FortiOS device.</summary>
public sealed record FortinetDiscoveryResult(
    FortinetPlatform Platform,
    string? Version,
    string? Hostname,
    string? ManagementCertificate,
    string ManagementCertCommand,
    string CertificateConfigPath,
    IReadOnlyList<string> CertificateNames,
    string? WrongTargetTypeWarning);         // set when the device is really a FortiGate

/// <summary>Read-only SSH reconnaissance for the generic Fortinet target type.</summary>
public interface IFortinetDiscoveryService
{
    Task<FortinetDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default);
}

/// <summary>
/// One-shot, read-only introspection: FortiOS version, platform, the device's
/// own certificate store, and the management-certificate setting in place right now.
///
/// Changes nothing on the device.
/// </summary>
internal sealed class FortinetDiscoveryService(
    IDataProtectionProvider dp,
    ILogger<FortinetDiscoveryService> logger) : IFortinetDiscoveryService
{
    private readonly IDataProtector _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");

    public Task<FortinetDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortinetDeploymentConfig>(configJson);
        // The token only keeps Task.Run from starting; it does not interrupt the SSH session once
        // Discover is running.
        return Task.Run(() => Discover(cfg), ct);
    }

    private FortinetDiscoveryResult Discover(FortinetDeploymentConfig cfg)
    {
        var info = FortiOsCliSession.BuildConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType,
            cfg.EncryptedPassword, cfg.EncryptedPrivateKey, _protector);

        using var session = FortiOsCliSession.Connect(info, cfg.TimeoutSeconds);

        // Switch the console to standard output before parsing anything.
        session.Send("config system console");
        session.Send("set output standard");
        session.Send("end");

        var status = session.Send("get system status");
        // Detection uses the configured path from the target config as well as the status text.
        var platform = FortinetPlatformDetector.Detect(status, cfg.ConfigPath);
        var (version, hostname) = ParseStatus(status);

        var certPath = FortinetPlatformDetector.CertificateConfigPath(platform);
        // certPath is placed directly after get, so the store that is read always follows the
        // detected platform.
        var certNames = FortiGateCli.ParseCertificateNames(session.Send($"get {certPath}"));

        // The platform decides which command shows the management certificate
        // and under which keyword it is set.
        var keyword = FortinetPlatformDetector.ManagementCertKeyword(platform);
        var showCommand = FortinetPlatformDetector.ManagementCertShowCommand(platform);
        var mgmt = FortiGateCli.ParseSetValue(session.Send(showCommand), keyword);

        // The warning does not stop discovery; the caller receives every value read, together with
        // this text.
        string? warning = platform == FortinetPlatform.FortiGate
            ? "This appliance reports itself as a FortiGate. Use the 'FortiGate firewall' target type instead — "
              + "it uses a different certificate store and a different management-certificate keyword, so a "
              + "Fortinet target would import the certificate and then fail to pin it."
            : null;

        logger.LogInformation(
            "Fortinet discovery on {Host}: platform={Platform} version={Version} mgmtCert={Mgmt} certs={Count}",
            cfg.Host, platform, version, mgmt, certNames.Count);

        return new FortinetDiscoveryResult(
            platform, version, hostname,
            string.IsNullOrWhiteSpace(mgmt) ? null : mgmt,
            FortinetPlatformDetector.ManagementCertCommand(platform),
            certPath, certNames, warning);
    }

    /// <summary>
    /// Extracts <c>Version:</c> and <c>Hostname:</c> from <c>get system status</c>.
    /// Accepts both the "Hostname" and the "Host Name" key.
    /// </summary>
    internal static (string? Version, string? Hostname) ParseStatus(string status)
    {
        string? version = null;
        string? hostname = null;

        // A null status is treated as empty and gives (null, null). Each line is split at its
        // first colon, so a value that contains further colons stays whole.
        foreach (var raw in (status ?? "").Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            // Lines with no colon, or that start with one, have no key and are skipped.
            if (colon <= 0) continue;

            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // Empty values are skipped so that a later line with the same key can still fill the
            // field; otherwise the first match wins. For example, 'Host Name: fw01' yields the key
            // 'Host Name' and the hostname fw01.
            if (value.Length == 0) continue;

            if (version == null && key.Equals("Version", StringComparison.OrdinalIgnoreCase))
                version = value;
            else if (hostname == null &&
                     (key.Equals("Hostname", StringComparison.OrdinalIgnoreCase)
                      || key.Equals("Host Name", StringComparison.OrdinalIgnoreCase)))
                hostname = value;
        }

        return (version, hostname);
    }
}
