/*
 * Logs into the device and reads its hostname and management certificate, using an empty string if
 * either read fails. It then lists the client SSL profiles, virtual servers and certificates, and
 * uses the profiles to link each virtual server to a certificate group. From that link it builds,
 * for each group, a list of the virtual servers that use it. Each group member becomes one row
 * carrying its group's usage text and built-in flag. Login runs before every other call on the one
 * shared client.
 */
using Syvanex.TeldaBex.Core.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

public sealed record FortiAdcDiscoveryResult(string Hostname, string ManagementCertificate,
    IReadOnlyList<FortiAdcDiscoveredCertGroup> CertificateGroups, IReadOnlyList<FortiAdcDiscoveredVirtualServer> VirtualServers,
    IReadOnlyList<string> CertificateNames);
public sealed record FortiAdcDiscoveredCertGroup(string GroupName, string MemberId, string CurrentCertificate, string UsedBy, bool Builtin);
public sealed record FortiAdcDiscoveredVirtualServer(string Name, string Address, string Port, string ClientSslProfile, string CertificateGroup, bool Enabled);

public interface IFortiAdcDiscoveryService
{
    Task<FortiAdcDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default);
}

internal sealed class FortiAdcDiscoveryService : IFortiAdcDiscoveryService
{
    private readonly IDataProtector _protector;
    private readonly ILogger<FortiAdcDiscoveryService> _logger;
    /// <summary>
    /// Data Protection only unprotects data under the same purpose string, so this name must match
    /// the one the stored credentials were protected with.
    /// </summary>
    public FortiAdcDiscoveryService(IDataProtectionProvider dp, ILogger<FortiAdcDiscoveryService> logger) { _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials"); _logger = logger; }

    public async Task<FortiAdcDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortiAdcDeploymentConfig>(configJson);
        using var client = FortiAdcClient.FromConfig(cfg, _protector);
        await client.LoginAsync(ct);
        // The hostname and management certificate are best effort; the listing calls below have no
        // fallback, so their failures end discovery.
        var hostname = await Safe(async () => await client.GetHostnameAsync(ct), "");
        var mgmtCert = await Safe(async () => await client.GetManagementCertificateAsync(ct), "");
        var profiles = await client.ListClientSslProfilesAsync(ct);
        var vservers = await client.ListVirtualServersAsync(ct);
        var certs = await client.ListCertificatesAsync(ct);

        // Reverse map: profile name → certificate group; group → its usage description (which VS).
        var profileGroup = profiles.ToDictionary(p => p.Name, p => p.CertificateGroup, StringComparer.Ordinal);
        var groupUsers = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var vs in vservers)
        {
            // Servers whose profile is unknown or names no group are left out of usage. For
            // example, server "web" on profile "p1" with group "g1" adds "web (addr:443)" to the
            // list for g1.
            if (profileGroup.TryGetValue(vs.ClientSslProfile, out var grp) && !string.IsNullOrEmpty(grp))
            {
                if (!groupUsers.TryGetValue(grp, out var list)) groupUsers[grp] = list = new List<string>();
                list.Add($"{vs.Name} ({vs.Address}:{vs.Port})");
            }
        }
        // A group counts as built-in when any built-in profile references it; the groups
        // themselves carry no such flag here.
        var builtinGroups = new HashSet<string>(profiles.Where(p => p.Builtin).Select(p => p.CertificateGroup), StringComparer.Ordinal);

        var groups = new List<FortiAdcDiscoveredCertGroup>();
        foreach (var g in await client.ListCertificateGroupsAsync(ct))
        {
            var members = await client.ListGroupMembersAsync(g, ct);
            // Users are comma-joined, and the text is empty when no virtual server reaches the
            // group.
            var usedBy = groupUsers.TryGetValue(g, out var users) ? string.Join(", ", users) : "";
            // A group with no members adds no row, so it does not appear in the result.
            foreach (var m in members) groups.Add(new FortiAdcDiscoveredCertGroup(g, m.MemberId, m.LocalCert, usedBy, builtinGroups.Contains(g)));
        }
        var fvs = vservers.Select(v => new FortiAdcDiscoveredVirtualServer(v.Name, v.Address, v.Port, v.ClientSslProfile, profileGroup.TryGetValue(v.ClientSslProfile, out var grp) ? grp : "", v.Enabled)).ToList();
        _logger.LogInformation("FortiADC discovery on {Host}: hostname={Hostname} mgmtCert={Mgmt} groups={Groups} vservers={Vs}", cfg.Host, hostname, mgmtCert, groups.Count, fvs.Count);
        return new FortiAdcDiscoveryResult(hostname, mgmtCert, groups, fvs, certs.Select(c => c.Name).ToList());
    }
    /// <summary>
    /// The catch takes every exception, including cancellation, and returns the fallback instead.
    /// </summary>
    private static async Task<T> Safe<T>(Func<Task<T>> f, T fallback) { try { return await f(); } catch { return fallback; } }
}
