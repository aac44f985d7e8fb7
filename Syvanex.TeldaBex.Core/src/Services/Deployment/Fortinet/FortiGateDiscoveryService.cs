/*
 * Runs one read-only SSH pass over a FortiGate. It opens a CLI session, switches console output to
 * standard, and reads system status and the management certificate, also listing the VDOMs on
 * multi-VDOM devices. Each VDOM is then entered in turn for its SSL-VPN settings and VIPs, while
 * the certificate store is read only once. The CLI context is stateful, so each config global or
 * config vdom is closed with end before the next section is read.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

using System.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

/// <summary>What a FortiGate discovery scan found on a device.</summary>
public sealed record FortiGateDiscoveryResult(
    string Version,
    string Hostname,
    bool MultiVdom,
    string? ManagementCertificate,
    string? SslVpnCertificate,          // from the root VDOM, else the first VDOM read
    bool SslVpnConfigured,
    IReadOnlyList<string> Vdoms,        // empty when single-VDOM
    IReadOnlyList<FortiGateVdomSslVpn> SslVpns,
    IReadOnlyList<FortiGateDiscoveredVip> Vips,
    IReadOnlyList<string> CertificateNames);

/// <summary>Read-only SSH reconnaissance of a FortiGate firewall.</summary>
public interface IFortiGateDiscoveryService
{
    Task<FortiGateDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default);
}

/// <summary>
/// Jednorazový read-only průzkum: verze, multi-VDOM, přítomné certifikáty,
/// admin-server-cert a SSL-VPN servercert per VDOM, existující VIP mapování.
/// Nemění nic na zařízení.
/// </summary>
internal sealed class FortiGateDiscoveryService(
    IDataProtectionProvider dp,
    ILogger<FortiGateDiscoveryService> logger) : IFortiGateDiscoveryService
{
    /// <summary>
    /// The same purpose string is used in FortinetDiscoveryService. Data Protection only unprotects
    /// a payload with a protector of the same purpose, so the encrypted credentials handed to
    /// BuildConnectionInfo depend on this string staying unchanged.
    /// </summary>
    private readonly IDataProtector _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");

    public Task<FortiGateDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortiGateFirewallDeploymentConfig>(configJson);
        // Deserialization runs on the caller's thread, so bad JSON throws before any task exists.
        // The token only keeps Task.Run from starting the blocking SSH work and does not interrupt
        // it once it is running.
        return Task.Run(() => Discover(cfg), ct);
    }

    private FortiGateDiscoveryResult Discover(FortiGateFirewallDeploymentConfig cfg)
    {
        var info = FortiOsCliSession.BuildConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType,
            cfg.EncryptedPassword, cfg.EncryptedPrivateKey, _protector);
        using var session = FortiOsCliSession.Connect(info, cfg.TimeoutSeconds);

        session.Send("config system console");
        session.Send("set output standard");
        session.Send("end");

        var status = session.Send("get system status");
        var (version, hostname) = ParseStatus(status);
        var multi = FortiGateCli.DetectMultiVdom(status);

        var vdoms = new List<string>();
        string? managementCert = null;
        // On a multi-VDOM device, system global sits under config global, so it must be entered
        // before the show and left with end after the VDOM list is read. A single-VDOM device
        // reads it from the top level.
        if (multi) { session.Send("config global"); }
        managementCert = FortiGateCli.ParseSetValue(session.Send("show full-configuration system global"), "admin-server-cert");
        if (multi)
        {
            vdoms = FortiGateCli.ParseVdomNames(session.Send("diagnose sys vd list")).ToList();
            session.Send("end");
        }

        var effective = FortiGateCli.ResolveEffectiveVdom(cfg.Vdom, multi);
        // If a multi-VDOM device yields no parsed names, the list falls back to the resolved VDOM.
        // The loop therefore always runs at least once, and sslVpns is never empty.
        var vdomList = multi ? (vdoms.Count > 0 ? vdoms : [effective]) : [effective];

        var vips = new List<FortiGateDiscoveredVip>();
        var sslVpns = new List<FortiGateVdomSslVpn>();
        var certNames = new List<string>();
        var certsRead = false;

        foreach (var vdom in vdomList)
        {
            // A blank VDOM name means commands run in the current context, so neither config vdom
            // nor the closing end is sent.
            var inVdom = !string.IsNullOrWhiteSpace(vdom);
            if (inVdom) { session.Send("config vdom"); session.Send($"edit {vdom}"); }

            // SSL-VPN settings (servercert + configured) per VDOM
            var ssl = session.Send("show full-configuration vpn ssl settings");
            var cert = FortiGateCli.ParseSetValue(ssl, "servercert");
            // SSL-VPN counts as configured only when status is enable, in any case, and a
            // source-interface is set. Enabled with no interface reports false.
            var configured = string.Equals(FortiGateCli.ParseSetValue(ssl, "status"), "enable", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(FortiGateCli.ParseSetValue(ssl, "source-interface"));
            sslVpns.Add(new FortiGateVdomSslVpn(vdom, string.IsNullOrEmpty(cert) ? null : cert, configured));

            // existující VIP mapování
            var vs = FortiGateCli.ParseVips(session.Send("show firewall vip"));
            vips.AddRange(vs.Select(v => new FortiGateDiscoveredVip(v.Name, v.ExtIp, v.ExtPort, v.Certificate, vdom)));

            // certifikáty v úložišti (jen jednou)
            if (!certsRead)
            {
                // certsRead limits this to the first VDOM visited.
                certNames = FortiGateCli.ParseCertificateNames(session.Send("get vpn certificate local")).ToList();
                certsRead = true;
            }
            if (inVdom) session.Send("end");
        }

        // Prefers the root VDOM's entry, matched case-insensitively, and otherwise takes the first
        // VDOM scanned. Because vdomList is never empty, an entry is always found.
        var sslVpnCert = sslVpns.FirstOrDefault(v => string.Equals(v.Vdom, "root", StringComparison.OrdinalIgnoreCase))
            ?? sslVpns.FirstOrDefault();

        logger.LogInformation(
            "FortiGate discovery on {Host}: version={Version} mgmtCert={Mgmt} vdoms={VdomCount} vips={VipCount}",
            cfg.Host, version, managementCert, vdoms.Count, vips.Count);

        return new FortiGateDiscoveryResult(
            version, hostname, multi, managementCert, sslVpnCert?.Certificate, sslVpnCert?.Configured ?? false,
            vdoms, sslVpns, vips, certNames);
    }

    /// <summary>
    /// Splits on newline and trims each line, which also drops a trailing carriage return. It takes
    /// the first line that begins with the prefix, case-insensitively, and returns the rest
    /// trimmed. For example, 'Hostname: fw01' gives fw01, and a missing key gives an empty string
    /// rather than null.
    /// </summary>
    internal static (string Version, string Hostname) ParseStatus(string status)
    {
        string Line(string prefix) => status.Split('\n')
            .Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ?.Substring(prefix.Length).Trim() ?? "";
        return (Line("Version:"), Line("Hostname:"));
    }
}
