/*
 * Collects macOS host facts for device enrolment by running system tools through an
 * IProcessRunner. OS version, hardware UUID and agent version are read once in the constructor.
 * The FQDN, AD domain and machine account are wrapped in RefreshingValue instances with a
 * one-minute NameTtl, so a later AD bind or unbind shows up without a restart. Each reader catches
 * its own exceptions, logs them and returns a fallback or null instead of throwing.
 */
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Hardware;

/// <summary>
/// Native macOS host facts, read via <c>hostname</c>, <c>sw_vers</c>, <c>ioreg</c> and
/// <c>dsconfigad</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed partial class MacHardwareInfoProvider : IHardwareInfoProvider
{
    private readonly ILogger<MacHardwareInfoProvider> _logger;
    private readonly RefreshingValue<string> _fqdn;
    private readonly RefreshingValue<string?> _domain;
    private readonly RefreshingValue<string?> _machineAccount;

    /// <summary>
    /// How long a computed <see cref="Fqdn"/>, <see cref="Domain"/> or
    /// <see cref="MachineAccountName"/> is served from cache before it is read again.
    /// </summary>
    internal static readonly TimeSpan NameTtl = TimeSpan.FromMinutes(1);

    public string Fqdn => _fqdn.Value;

    public string OsVersion { get; }

    public string Platform { get; } = "macOS";

    public string HardwareUuid { get; }

    public string? Domain => _domain.Value;

    public string AgentVersion { get; }

    public string? MachineAccountName => _machineAccount.Value;

    public MacHardwareInfoProvider(IProcessRunner runner, ILogger<MacHardwareInfoProvider> logger)
    {
        _logger = logger;

        _domain = new RefreshingValue<string?>(
            () => TryReadAdDomain(runner),
            NameTtl, null);
        // The FQDN factory runs the dsconfigad reads itself instead of going through _domain, so
        // each refresh starts its own dsconfigad processes.
        _fqdn = new RefreshingValue<string>(
            () => ResolveFqdn(runner, TryReadAdDomain(runner), TryReadAdComputerAccount(runner)),
            NameTtl, null);

        // Unlike the FQDN path, this keeps the account exactly as dsconfigad prints it, including
        // any trailing '$'.
        _machineAccount = new RefreshingValue<string?>(
            () => TryReadAdComputerAccountRaw(runner), NameTtl, null);

        // These three values are computed only here and never refreshed.
        OsVersion = ResolveOsVersion(runner);
        HardwareUuid = TryReadPlatformUuid(runner);
        AgentVersion = ResolveAgentVersion();
    }

    private string ResolveFqdn(IProcessRunner runner, string? adDomain, string? adComputerAccount)
    {
        // An AD computer account takes priority over the hostname. Account "MAC01$" in domain
        // "corp.local" gives "MAC01.corp.local", because the '$' is removed upstream.
        if (!string.IsNullOrWhiteSpace(adComputerAccount))
        {
            // When the domain is blank the bare account name is returned.
            string adFqdn = string.IsNullOrWhiteSpace(adDomain)
                ? adComputerAccount
                : adComputerAccount + "." + adDomain;

            _logger.LogInformation("Domain-joined Mac: enrolling as AD computer account '{AdFqdn}' rather than the local hostname.", adFqdn);
            return adFqdn;
        }

        try
        {
            // hostname -f comes next. A non-zero exit, blank output or an exception all fall
            // through to Dns.GetHostName.
            ProcessResult fqdn = runner.RunAsync("/bin/hostname", ["-f"]).GetAwaiter().GetResult();
            string value = fqdn.StdOut.Trim();
            if (fqdn.Success && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "hostname -f failed; falling back to Dns.GetHostName().");
        }

        return Dns.GetHostName();
    }

    private string ResolveOsVersion(IProcessRunner runner)
    {
        try
        {
            ProcessResult productName = runner.RunAsync("/usr/bin/sw_vers", ["-productName"]).GetAwaiter().GetResult();
            ProcessResult productVersion = runner.RunAsync("/usr/bin/sw_vers", ["-productVersion"]).GetAwaiter().GetResult();
            ProcessResult buildVersion = runner.RunAsync("/usr/bin/sw_vers", ["-buildVersion"]).GetAwaiter().GetResult();

            // Only the name and version lookups must succeed; the build lookup's result is used as
            // is.
            if (productName.Success && productVersion.Success)
            {
                return $"{productName.StdOut.Trim()} {productVersion.StdOut.Trim()} ({buildVersion.StdOut.Trim()})".Trim();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "sw_vers failed; falling back to RuntimeInformation.OSDescription.");
        }

        // Also used when either of the first two sw_vers calls fails.
        return RuntimeInformation.OSDescription;
    }

    private string? TryReadPlatformUuid(IProcessRunner runner)
    {
        try
        {
            // ioreg lists the IOPlatformExpertDevice entry, whose IOPlatformUUID property carries
            // the hardware UUID.
            ProcessResult ioreg = runner.RunAsync("/usr/sbin/ioreg", ["-rd1", "-c", "IOPlatformExpertDevice"]).GetAwaiter().GetResult();
            if (ioreg.Success)
            {
                Match match = PlatformUuidRegex().Match(ioreg.StdOut);
                if (match.Success)
                {
                    string uuid = match.Groups[1].Value.Trim();
                    // A blank or all-zero UUID is treated as missing and yields null.
                    if (!string.IsNullOrWhiteSpace(uuid) && !uuid.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase))
                    {
                        return uuid;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read IOPlatformUUID via ioreg; device registration will use FQDN fallback.");
        }

        return null;
    }

    private string? TryReadAdComputerAccount(IProcessRunner runner)
    {
        // Apple Directory Services binding (dsconfigad). An unbound Mac returns null here and the
        // agent keeps using the plain local hostname.
        try
        {
            ProcessResult result = runner.RunAsync("/usr/sbin/dsconfigad", ["-show"]).GetAwaiter().GetResult();
            if (result.Success)
            {
                Match match = AdComputerAccountRegex().Match(result.StdOut);
                if (match.Success)
                {
                    // Trailing '$' characters are removed so the account can serve as a host label
                    // in ResolveFqdn.
                    string account = match.Groups[1].Value.Trim().TrimEnd('$');
                    if (!string.IsNullOrWhiteSpace(account))
                    {
                        return account;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "dsconfigad -show failed or Mac is not AD-bound; using the local hostname.");
        }

        return null;
    }

    private string? TryReadAdComputerAccountRaw(IProcessRunner runner)
    {
        try
        {
            ProcessResult result = runner.RunAsync("/usr/sbin/dsconfigad", ["-show"]).GetAwaiter().GetResult();
            if (result.Success)
            {
                Match match = AdComputerAccountRegex().Match(result.StdOut);
                if (match.Success)
                {
                    string account = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(account))
                    {
                        return account;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "dsconfigad -show failed or Mac is not AD-bound; no machine account.");
        }

        return null;
    }

    private string? TryReadAdDomain(IProcessRunner runner)
    {
        try
        {
            ProcessResult result = runner.RunAsync("/usr/sbin/dsconfigad", ["-show"]).GetAwaiter().GetResult();
            if (result.Success)
            {
                // Only the first run of non-whitespace after the '=' is kept.
                Match match = AdDomainRegex().Match(result.StdOut);
                if (match.Success)
                {
                    string domain = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(domain))
                    {
                        return domain;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "dsconfigad -show failed or Mac is not AD-bound; treating as workgroup.");
        }

        return null;
    }

    private static string ResolveAgentVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Drops the '+' suffix, so "1.2.3+abc" becomes "1.2.3". A '+' at index 0 leaves the
            // string unchanged.
            int separator = informational.IndexOf('+');
            return separator > 0 ? informational[..separator] : informational;
        }

        // Used when the informational version attribute is missing or blank; when no assembly
        // version is available either, "0.0.0" is returned.
        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Group 1 captures the quoted value that follows "IOPlatformUUID" =.
    /// </summary>
    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex PlatformUuidRegex();

    [GeneratedRegex(@"Active Directory Domain\s*=\s*(\S+)")]
    private static partial Regex AdDomainRegex();

    /// <summary>
    /// (\S+) stops at the first whitespace, so only a single-token account is captured.
    /// </summary>
    [GeneratedRegex(@"Computer Account\s*=\s*(\S+)")]
    private static partial Regex AdComputerAccountRegex();
}
