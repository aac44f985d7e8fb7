/*
 * Reports whether the machine is joined to a domain by reading PartOfDomain and Domain from WMI.
 * Only the first row returned is read. No rows, a false flag, a blank domain or a failed query all
 * mean not joined, and failures are logged as warnings instead of thrown.
 */
using System.Management;
using System.Runtime.Versioning;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Windows implementation of <see cref="IDomainMembership"/> over WMI
/// <c>Win32_ComputerSystem</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDomainMembership : IDomainMembership
{
    private readonly ILogger<WindowsDomainMembership> _logger;

    public WindowsDomainMembership(ILogger<WindowsDomainMembership> logger) => _logger = logger;

    public DomainMembershipState Current()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT PartOfDomain, Domain FROM Win32_ComputerSystem");
            // The loop returns on its first row, so the fallback after it runs only when WMI
            // returns no rows.
            using var results = searcher.Get();
            foreach (ManagementObject row in results)
            {
                using (row)
                {
                    // A missing or non-boolean PartOfDomain counts as false.
                    var partOfDomain = row["PartOfDomain"] as bool? ?? false;
                    var domain = row["Domain"] as string;
                    return partOfDomain && !string.IsNullOrWhiteSpace(domain)
                        ? new DomainMembershipState(true, domain)
                        : new DomainMembershipState(false, null);
                }
            }
            return new DomainMembershipState(false, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not determine domain membership; treating as not joined.");
            return new DomainMembershipState(false, null);
        }
    }
}
