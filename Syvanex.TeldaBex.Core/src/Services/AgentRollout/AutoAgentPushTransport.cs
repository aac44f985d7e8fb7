/*
 * Picks, per host, the remote channel for an agent push and runs preflight and install through it.
 * PreflightAsync checks that the name resolves, probes the ports, tries WMI/SMB before WinRM, and
 * rewrites the result's Detail with the channel and the ports. A successful preflight records the
 * channel in a static map that every instance shares, and InstallAsync reads that map first.
 * Without a fresh entry, the install follows the probe and retries over WinRM when WMI/DCOM looks
 * blocked.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>
/// Decides how to reach a machine, by what its ports say, before trying to install.
///
/// WMI/DCOM with SMB leads where the port scan finds it reachable, and WinRM is used
/// otherwise, or when WMI/DCOM turns out to be blocked. The channel that worked is
/// remembered for a while against the host name.
/// </summary>
public sealed class AutoAgentPushTransport : IAgentPushTransport
{
    /// <summary>
    /// Older entries are ignored, not removed: one recorded 29 minutes ago is used, and one
    /// recorded 30 minutes ago is not, because Remembered compares with a strict less-than.
    /// </summary>
    private static readonly TimeSpan ChoiceLifetime = TimeSpan.FromMinutes(30);

    // Keyed by the host name, lowercased.
    private static readonly ConcurrentDictionary<string, (Channel Channel, DateTime At)> Choices =
        new(StringComparer.Ordinal);

    /// <summary>
    /// An unsupported WMI/SMB transport becomes null here, so every later path treats it as absent
    /// and goes to WinRM.
    /// </summary>
    public AutoAgentPushTransport(IAgentPushTransport wmiSmb, WinRmAgentPushTransport winRm, IPushPortProbe probe)
    {
        _wmiSmb = wmiSmb is { IsSupported: true } ? wmiSmb : null;
        _winRm = winRm;
        _probe = probe;
    }

    // Always supported: a machine with neither WMI/SMB nor WinRM reachable still gets a
    // finding from preflight, so the campaign can report it rather than failing to start.
    public bool IsSupported => true;

    public async Task<PushPreflight> PreflightAsync(
        string host,
        AgentPushCredential credential,
        CancellationToken ct = default)
    {
        host = host.Trim();

        if (host.Length == 0)
            return new PushPreflight(host, PushPreflightStatus.Failed, null, null, "Empty host name.");

        // A failed lookup returns before the probe runs, so a misspelt host is not reported as
        // closed ports.
        if (!await ResolvesAsync(host))
            return new PushPreflight(host, PushPreflightStatus.NameNotResolved, null, null,
                "The name did not resolve.",
                "Check the spelling, or try the IP address.");

        var ports = await _probe.ProbeAsync(host, ct);

        // Kept only while WinRM is still to be tried, so that both failures can be reported
        // together.
        PushPreflight? wmiFailure = null;

        if (_wmiSmb is not null && ports.CanUseWmiSmb)
        {
            var wmi = await _wmiSmb.PreflightAsync(host, credential, ct);

            // AgentPresent counts as success: the channel worked, and an install would replace the
            // agent.
            if (wmi.Status is PushPreflightStatus.Ready or PushPreflightStatus.AgentPresent)
            {
                Remember(host, Channel.WmiSmb);
                return Describe(wmi, "WMI/DCOM and SMB", ports);
            }

            // Nothing was ever going to go through WinRM when WMI failed on a machine the
            // scan found otherwise unreachable, so do not retry it just to be thorough.
            if (wmi.Status is not (PushPreflightStatus.NameNotResolved or PushPreflightStatus.AccessDenied)
                && ports.CanUseWinRm)
            {
                wmiFailure = wmi;
            }
            else
            {
                // Reached when WMI failed with an unresolved name or denied access, or when the
                // scan found no WinRM port; WinRM is then never tried.
                return Annotate(wmi, ports);
            }
        }

        if (ports.CanUseWinRm)
        {
            var winRm = await _winRm.PreflightAsync(host, credential, ports, ct);

            if (winRm.Status is PushPreflightStatus.Ready or PushPreflightStatus.AgentPresent)
            {
                Remember(host, Channel.WinRm);
                var extra = wmiFailure is null
                    ? string.Empty
                    : " WMI/DCOM or SMB did not work on this machine, so WinRM will be used.";

                return Describe(winRm, "WinRM", ports, extra);
            }

            // When both channels fail, WinRM's Status and Diagnosis are returned, and only Detail
            // carries both messages.
            return wmiFailure is null
                ? Annotate(winRm, ports)
                : Annotate(
                    winRm with { Detail = $"WMI/SMB: {wmiFailure.Detail} WinRM: {winRm.Detail}" },
                    ports);
        }

        // Reached only when WinRM was not reachable and WMI/SMB was either absent or not
        // reachable, so neither transport was tried.
        return new PushPreflight(
            host,
            PushPreflightStatus.Unreachable,
            null,
            null,
            $"No management port answered: {ports.Summary()}.",
            "Nothing the push can use is reachable. Allow \"Windows Management Instrumentation (DCOM-In)\" and File and Printer Sharing (ports 135 and 445), or allow WinRM (5985 or 5986), then run the preflight again. If the machine is off, or on another network, no push can reach it.");
    }

    public async Task<AgentPushResult> InstallAsync(
        string host,
        AgentPushCredential credential,
        AgentPushPayload payload,
        CancellationToken ct = default)
    {
        host = host.Trim();

        // Probed again rather than reused from preflight, so the channel choice and the fallback
        // follow the ports as they are now.
        var ports = await _probe.ProbeAsync(host, ct);

        // Remembered from an earlier attempt, the way SCCM's push installation remembers
        // which installation method worked for a machine. Without one, WMI/SMB leads where
        // the scan found it reachable.
        var channel = Remembered(host)
                      ?? (_wmiSmb is not null && ports.CanUseWmiSmb ? Channel.WmiSmb : Channel.WinRm);

        // Taken for a WinRM choice, whether remembered or picked, and for a remembered WMI/SMB
        // choice when this instance holds no WMI/SMB transport; WinRM is called even if no WinRM
        // port answered.
        if (channel != Channel.WmiSmb || _wmiSmb is null)
            return await _winRm.InstallAsync(host, credential, payload, ports, ct);

        var wmi = await _wmiSmb.InstallAsync(host, credential, payload, ct);

        // A failure before the installer ran, diagnosed as RPC/DCOM, means WMI/DCOM was
        // blocked; WinRM is tried then, when the scan found it reachable.
        var blocked = !wmi.Succeeded
                      && wmi.MsiExitCode is null
                      && wmi.Diagnosis?.Contains("RPC/DCOM", StringComparison.Ordinal) == true;

        // Only an installer that never ran, with an RPC/DCOM diagnosis matched case-sensitively,
        // is retried; every other WMI result is returned as it is.
        if (!blocked || !ports.CanUseWinRm)
            return wmi;

        var viaWinRm = await _winRm.InstallAsync(host, credential, payload, ports, ct);

        // A failed WinRM retry is returned unchanged, so the WMI failure's Detail is dropped.
        return viaWinRm.Succeeded
            ? viaWinRm with { Detail = $"WMI/DCOM was blocked, so WinRM was used. {viaWinRm.Detail}" }
            : viaWinRm;
    }

    private static PushPreflight Describe(PushPreflight r, string channel, PushPorts ports, string extra = "")
    {
        // Example: a blank caption with AgentPresent and no version gives "Machine reached. Agent
        // (version unknown) is already installed; an install replaces it. Credentials accepted.
        // Will install over WinRM. Ports: ..." followed by the summary.
        var os = string.IsNullOrWhiteSpace(r.OperatingSystem) ? "Machine reached" : r.OperatingSystem!;
        var state = r.Status == PushPreflightStatus.AgentPresent
            ? $"Agent {r.InstalledVersion ?? "(version unknown)"} is already installed; an install replaces it."
            : "No agent installed.";

        return r with
        {
            Detail = $"{os}. {state} Credentials accepted. Will install over {channel}.{extra} Ports: {ports.Summary()}."
        };
    }

    private static PushPreflight Annotate(PushPreflight r, PushPorts ports)
        => r with { Detail = string.IsNullOrWhiteSpace(r.Detail) ? $"Ports: {ports.Summary()}." : $"{r.Detail} Ports: {ports.Summary()}." };

    private static async Task<bool> ResolvesAsync(string host)
    {
        // IP literals skip DNS and always count as resolved, even if nothing answers at that
        // address.
        if (IPAddress.TryParse(host, out _))
            return true;

        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host);
            return addresses.Length > 0;
        }
        catch
        {
            // Any lookup exception counts as not resolved rather than failing the preflight.
            return false;
        }
    }

    /// <summary>
    /// Remembers which channel worked for a host, together with when.
    /// </summary>
    private static void Remember(string host, Channel channel)
        => Choices[host.ToLowerInvariant()] = (channel, DateTime.UtcNow);

    private static Channel? Remembered(string host)
        => Choices.TryGetValue(host.ToLowerInvariant(), out var entry)
           && DateTime.UtcNow - entry.At < ChoiceLifetime
            ? entry.Channel
            : null;

    private enum Channel { WmiSmb, WinRm }

    private readonly WinRmAgentPushTransport _winRm;
    private readonly IPushPortProbe _probe;
    private readonly IAgentPushTransport? _wmiSmb;
}
