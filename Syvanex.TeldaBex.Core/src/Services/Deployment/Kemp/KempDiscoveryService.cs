/*
 * Serves a setup wizard by deserialising the deployment config, building a client from it and the
 * data protector, then reading the appliance's version, serial number, hostname, virtual services
 * and certificate identifiers. Version and the virtual-service list are required, so their
 * failures propagate. Serial, hostname and the certificate list fall back to empty values. The
 * result also reports the client's LastServerThumbprint as PinnedThumbprintSha256.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Kemp;

/// <summary>Read-only LoadMaster discovery for the setup wizard.</summary>
public interface IKempDiscoveryService
{
    Task<KempDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default);
}

/// <summary>
/// Queries a LoadMaster for the wizard's target picker: version, serial number, hostname,
/// virtual services and certificate identifiers.
/// </summary>
internal sealed class KempDiscoveryService : IKempDiscoveryService
{
    private readonly IDataProtector _protector;
    private readonly ILogger<KempDiscoveryService> _logger;

    public KempDiscoveryService(IDataProtectionProvider dp, ILogger<KempDiscoveryService> logger)
    {
        // The purpose string must match the one used when the credentials were protected, or
        // unprotecting them fails.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    public async Task<KempDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<KempLoadMasterDeploymentConfig>(configJson);
        // The client is disposed when the method ends, after LastServerThumbprint has been read
        // into the result.
        using var client = KempClient.FromConfig(cfg, _protector);

        // The calls run one after another on one client. Version goes first and has no guard, so
        // an appliance that cannot be reached fails discovery here before anything else is asked.
        var version = await client.GetParamAsync("version", ct);
        var serial = await SafeGetAsync(client, "serialnumber", ct);
        var hostname = await SafeGetAsync(client, "hostname", ct);
        var vss = await client.ListVirtualServicesAsync(ct);
        var certIds = await SafeListCertsAsync(client, ct);

        var discovered = vss.Select(v => new KempDiscoveredVs(
            v.Address, v.Port, v.Protocol, v.NickName, v.SslEnabled,
            v.CertFile, v.Status, v.IsSubVs)).ToList();

        _logger.LogInformation(
            "Kemp discovery on {Host}: version={Version} serial={Serial} vsCount={Count}",
            cfg.Host, version, serial, discovered.Count);

        return new KempDiscoveryResult(
            Version: version,
            Serial: serial,
            Hostname: hostname,
            PinnedThumbprintSha256: client.LastServerThumbprint,
            VirtualServices: discovered,
            CertificateIds: certIds);
    }

    /// <summary>
    /// Every exception is caught, including cancellation, so a cancelled token yields an empty
    /// string here rather than aborting.
    /// </summary>
    private static async Task<string> SafeGetAsync(KempClient client, string param, CancellationToken ct)
    {
        try { return await client.GetParamAsync(param, ct); }
        catch { return string.Empty; }
    }

    private static async Task<IReadOnlyList<string>> SafeListCertsAsync(KempClient client, CancellationToken ct)
    {
        try { return await client.ListCertificatesAsync(ct); }
        catch { return Array.Empty<string>(); }
    }
}
