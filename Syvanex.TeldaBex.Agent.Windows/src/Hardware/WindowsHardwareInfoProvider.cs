/*
 * Reads the Windows host facts the agent reports: the DNS name and AD domain (re-read once a
 * minute), the OS caption, the SMBIOS UUID and the server-OS flag from WMI, and the agent's own
 * version. A failed WMI query leaves the value empty rather than throwing.
 */
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Hardware;

namespace Syvanex.TeldaBex.Agent.Windows.Hardware;

/// <summary>
/// Native Windows host facts, read from the IP stack and WMI (<c>Win32_ComputerSystemProduct</c>,
/// <c>Win32_OperatingSystem</c>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareInfoProvider : IHardwareInfoProvider
{
    private readonly ILogger<WindowsHardwareInfoProvider> _logger;
    private readonly RefreshingValue<string> _fqdn;
    private readonly RefreshingValue<string?> _domain;

    public string Fqdn => _fqdn.Value;

    public string Platform { get; } = "Windows";

    public string OsVersion { get; }

    public string HardwareUuid { get; }

    public string? Domain => _domain.Value;

    public bool? IsServerOs { get; }

    public string AgentVersion { get; }

    public WindowsHardwareInfoProvider(ILogger<WindowsHardwareInfoProvider> logger)
    {
        _logger = logger;
        _domain = new RefreshingValue<string?>(ReadDomain, TimeSpan.FromMinutes(1));
        _fqdn = new RefreshingValue<string>(
            () => ReadDomain() is { } domain ? Dns.GetHostName() + "." + domain : Dns.GetHostName(),
            TimeSpan.FromMinutes(1));

        // ProductType 1 is a workstation; 2 (domain controller) and 3 (server) are server editions.
        var os = QueryFirst("SELECT Caption, Version, ProductType FROM Win32_OperatingSystem");
        OsVersion = os is null ? RuntimeInformation.OSDescription : $"{os["Caption"]} ({os["Version"]})".Trim();
        IsServerOs = os?["ProductType"] is uint productType ? productType != 1 : null;
        HardwareUuid = QueryFirst("SELECT UUID FROM Win32_ComputerSystemProduct")?["UUID"] as string ?? string.Empty;

        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        AgentVersion = informational?.Split('+')[0] ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    private static string? ReadDomain()
    {
        var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        return string.IsNullOrWhiteSpace(domain) ? null : domain;
    }

    private ManagementBaseObject? QueryFirst(string wql)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var results = searcher.Get();
            return results.Cast<ManagementBaseObject>().FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WMI query '{Query}' failed.", wql);
            return null;
        }
    }
}
