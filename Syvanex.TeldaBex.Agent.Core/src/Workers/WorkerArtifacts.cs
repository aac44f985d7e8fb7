/*
 * Shared helpers for the workers. They resolve configured paths under the common application-data
 * folder, and they write certificate PEM text and protector-encrypted key bytes to a temporary
 * file that is then moved over the target. They also expand host and device placeholders in
 * templates and turn 'Type:Value' strings into SAN entries. EnsureDeviceRegisteredAsync returns
 * the stored device id, or registers the host's hardware details with the client and stores the
 * returned id so that later calls reuse it. SafeWaitAsync lets timer loops stop on cancellation
 * without an exception.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.State;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Cross-worker file helpers + device bootstrap.
/// </summary>
internal sealed class WorkerArtifacts
{
    /// <summary>
    /// Encrypts only private-key bytes; certificate PEM is written as plain text.
    /// </summary>
    private readonly IKeyProtector _protector;
    /// <summary>
    /// Supplies the host values used both for placeholder expansion and for device registration.
    /// </summary>
    private readonly IHardwareInfoProvider _hardware;
    private readonly ITeldaBexClient _client;
    private readonly IDeviceIdStore _deviceStore;

    public WorkerArtifacts(
        IKeyProtector protector,
        IHardwareInfoProvider hardware,
        ITeldaBexClient client,
        IDeviceIdStore deviceStore)
    {
        _protector = protector;
        _hardware = hardware;
        _client = client;
        _deviceStore = deviceStore;
    }

    /// <summary>
    /// Resolve a device-config path: rooted paths used as-is, relative paths
    /// join onto <c>%ProgramData%</c>.
    /// </summary>
    internal static string ResolvePath(string configured)
    {
        // For example, "certs/device.pem" is joined onto the common application-data folder, while
        // an already rooted path comes back unchanged.
        return Path.IsPathRooted(configured)
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), configured);
    }

    internal static async Task WriteCertPemAsync(string path, string certPem, CancellationToken ct)
    {
        // GetDirectoryName returns null for a bare root such as "C:\", so such a path fails here
        // with a clear message.
        var dir = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException($"Cert file path has no directory: {path}");
        Directory.CreateDirectory(dir);
        // The text goes to a sibling ".tmp" file first, and the overwriting move then replaces the
        // target, so a reader never sees a half-written certificate.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, certPem, ct);
        File.Move(tmp, path, overwrite: true);
    }

    internal async Task PersistProtectedKeyAsync(string path, string keyPem, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException($"Key file path has no directory: {path}");
        Directory.CreateDirectory(dir);
        // The PEM's UTF-8 bytes are encrypted and only the ciphertext reaches disk, using the same
        // temp-then-move step as the certificate.
        var plaintext = Encoding.UTF8.GetBytes(keyPem);
        var ciphertext = _protector.Protect(plaintext);
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, ciphertext, ct);
        File.Move(tmp, path, overwrite: true);
    }

    internal static void TryDeleteFile(string path)
    {
        // Every exception, such as access denied or a file in use, is swallowed so cleanup cannot
        // fail the caller; a missing file is a no-op.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Substitute {fqdn} / {FQDN} / {hostname} (short) / {deviceId} / {hardwareUuid}
    /// placeholders into a path, URL, or SAN template value. Hardware-derived
    /// values come from the OS via <see cref="IHardwareInfoProvider"/>.
    /// </summary>
    internal string ApplyPlaceholders(string template, Guid deviceId)
    {
        // Null and empty templates come back unchanged.
        if (string.IsNullOrEmpty(template)) return template;
        var hostname = ExtractShortHostname(_hardware.Fqdn);
        // Matching is case-sensitive, so only the two spellings listed per token are replaced. For
        // example, with Fqdn "web01.corp.example", "{hostname}-{deviceId}" becomes "web01-"
        // followed by the hyphenated lowercase GUID. Null hardware values become empty strings.
        return new StringBuilder(template)
            .Replace("{fqdn}", _hardware.Fqdn ?? string.Empty)
            .Replace("{FQDN}", _hardware.Fqdn ?? string.Empty)
            .Replace("{hostname}", hostname)
            .Replace("{HOSTNAME}", hostname)
            .Replace("{deviceId}", deviceId.ToString())
            .Replace("{DeviceId}", deviceId.ToString())
            .Replace("{hardwareUuid}", _hardware.HardwareUuid ?? string.Empty)
            .Replace("{HardwareUuid}", _hardware.HardwareUuid ?? string.Empty)
            .ToString();
    }

    private static string ExtractShortHostname(string fqdn)
    {
        if (string.IsNullOrEmpty(fqdn)) return string.Empty;
        // The short name is the text before the first dot: "web01.corp.example" gives "web01". No
        // dot, or a dot at index 0 such as ".local", returns the whole string.
        var dotIdx = fqdn.IndexOf('.');
        return dotIdx > 0 ? fqdn.Substring(0, dotIdx) : fqdn;
    }

    internal static SanEntry ParseSan(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            throw new InvalidOperationException("SAN template entry was empty.");

        var colonIdx = s.IndexOf(':');
        if (colonIdx <= 0 || colonIdx == s.Length - 1)
            throw new InvalidOperationException(
                $"Invalid SAN template '{s}': expected '<Type>:<Value>' (e.g. 'DNS:host.example').");

        var typeRaw = s.Substring(0, colonIdx).Trim();
        var valueRaw = s.Substring(colonIdx + 1).Trim();
        // The type is trimmed and lower-cased first, so "DNS", "dns" and "DnsName" all map to
        // DnsName; any other type throws an error that names the supported ones.
        var kind = typeRaw.ToLowerInvariant() switch
        {
            "dns" or "dnsname"                => SanKind.DnsName,
            "ip" or "ipaddress"               => SanKind.IpAddress,
            "email" or "rfc822" or "rfc822name" => SanKind.Rfc822Name,
            "upn"                             => SanKind.Upn,
            "uri" or "url"                    => SanKind.Uri,
            _                                 => throw new InvalidOperationException(
                $"Unknown SAN type '{typeRaw}' in template '{s}'. Supported: DNS, IPAddress, Email, UPN, URI."),
        };
        return new SanEntry(kind, valueRaw);
    }

    internal async Task<Guid> EnsureDeviceRegisteredAsync(string workerName, ILogger logger, CancellationToken ct)
    {
        // A stored id short-circuits everything, so registration happens only while the store
        // holds no id.
        var persisted = await _deviceStore.ReadAsync(ct);
        if (persisted.HasValue) return persisted.Value;

        logger.LogInformation(
            "No persisted device id found; registering with Syvanex TeldaBex before {WorkerName}.", workerName);
        var reg = new DeviceRegistration(
            Fqdn: _hardware.Fqdn,
            Platform: _hardware.Platform,
            OsVersion: _hardware.OsVersion,
            HardwareUuid: _hardware.HardwareUuid,
            Domain: _hardware.Domain,
            IsServerOs: _hardware.IsServerOs);
        // The id is stored only after registration returns; if registration throws, nothing is
        // written and the next call tries again.
        var deviceId = await _client.RegisterDeviceAsync(reg, ct);
        await _deviceStore.WriteAsync(deviceId, ct);
        return deviceId;
    }

    /// <summary>
    /// Wait for the next periodic tick, but return <c>false</c> (instead of
    /// throwing) when <paramref name="ct"/> is cancelled — the loops use that as
    /// their stop signal.
    /// </summary>
    internal static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            // A timer that is disposed already yields false, and catching cancellation maps that
            // to false as well, so a loop such as while (await SafeWaitAsync(...)) ends in both
            // cases.
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
