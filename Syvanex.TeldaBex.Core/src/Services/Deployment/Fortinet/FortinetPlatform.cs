/*
 * The FortiOS family a device belongs to, as read from its `get system status` reply. The family
 * decides the certificate store and the management-certificate keyword; Unknown falls back to the
 * FortiGate commands.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

public enum FortinetPlatform
{
    Unknown,
    FortiGate,
    FortiManagerOrAnalyzer
}

/// <summary>
/// Detects the FortiOS family and names the per-family CLI paths and keywords: FortiGate keeps
/// certificates under <c>vpn certificate local</c> and pins the admin GUI with
/// <c>config system global / set admin-server-cert</c>; FortiManager and FortiAnalyzer use
/// <c>system certificate local</c> and <c>config system admin setting / set admin_server_cert</c>.
/// </summary>
public static class FortinetPlatformDetector
{
    /// <summary>
    /// The product name in the status text decides; without one, the configured certificate path
    /// hints at the family. Anything else is Unknown.
    /// </summary>
    public static FortinetPlatform Detect(string statusOutput, string? configPath)
    {
        if (statusOutput.Contains("FortiManager", StringComparison.OrdinalIgnoreCase)
            || statusOutput.Contains("FortiAnalyzer", StringComparison.OrdinalIgnoreCase))
            return FortinetPlatform.FortiManagerOrAnalyzer;
        if (statusOutput.Contains("FortiGate", StringComparison.OrdinalIgnoreCase)
            || statusOutput.Contains("FortiWiFi", StringComparison.OrdinalIgnoreCase))
            return FortinetPlatform.FortiGate;

        var path = configPath?.Trim() ?? string.Empty;
        if (path.Equals("system certificate local", StringComparison.OrdinalIgnoreCase))
            return FortinetPlatform.FortiManagerOrAnalyzer;
        if (path.Equals(FortiGateCli.CertificateConfigPath, StringComparison.OrdinalIgnoreCase))
            return FortinetPlatform.FortiGate;
        return FortinetPlatform.Unknown;
    }

    public static string CertificateConfigPath(FortinetPlatform p) =>
        p == FortinetPlatform.FortiManagerOrAnalyzer ? "system certificate local" : FortiGateCli.CertificateConfigPath;

    public static string ManagementCertKeyword(FortinetPlatform p) =>
        p == FortinetPlatform.FortiManagerOrAnalyzer ? "admin_server_cert" : "admin-server-cert";

    public static string ManagementCertShowCommand(FortinetPlatform p) =>
        p == FortinetPlatform.FortiManagerOrAnalyzer
            ? "show full-configuration system admin setting"
            : "show full-configuration system global";

    public static string ManagementCertCommand(FortinetPlatform p) =>
        p == FortinetPlatform.FortiManagerOrAnalyzer
            ? "config system admin setting / set admin_server_cert"
            : FortiGateCli.ManagementCertCommand;
}
