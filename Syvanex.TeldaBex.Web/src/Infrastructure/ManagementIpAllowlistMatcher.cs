using System.Net;
using System.Net.Sockets;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Pure CIDR/IP match logic, kept free of DI and HttpContext so it is
/// unit-testable in isolation.
/// </summary>
public static class ManagementIpAllowlistMatcher
{
    /// <summary>
    /// Parse a single allowlist entry: either a bare IP (matched as a /32
    /// for IPv4 or /128 for IPv6) or an explicit CIDR ('/').
    /// Returns false for anything that does not parse — callers log and skip
    /// invalid entries rather than treating them as "allow all".
    /// </summary>
    public static bool TryParse(string? value, out IPNetwork network)
    {
        network = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();

        if (!trimmed.Contains('/'))
        {
            if (!IPAddress.TryParse(trimmed, out var address))
            {
                return false;
            }

            var maxPrefix = address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
            network = new IPNetwork(address, maxPrefix);
            return true;
        }

        // Shares the prefix-range checks and host-bit masking of the forwarded-header parser.
        return ForwardedHeadersSetup.TryParseCidr(trimmed, out network);
    }

    /// <summary>
    /// True when <paramref name="address"/> is loopback OR matches any
    /// network in <paramref name="networks"/>. The loopback bypass keeps
    /// local admin access (an operator at the console host) from being
    /// locked out by the allowlist.
    /// </summary>
    public static bool Matches(IPAddress? address, IReadOnlyList<IPNetwork> networks)
    {
        // A request with no remote address is refused even though it might have come from the
        // local host.
        if (address is null)
        {
            return false;
        }

        // Normalize IPv4-mapped IPv6 (e.g. ::ffff:127.0.0.1) back to its IPv4
        // form so an IPv4 allowlist entry/loopback check matches it; Kestrel
        // commonly reports loopback as ::ffff:127.0.0.1 when the listener is
        // dual-stack and the admin connects over an IPv4-mapped address.
        var normalized = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

        if (IPAddress.IsLoopback(normalized))
        {
            return true;
        }

        // With no networks, only loopback gets through.
        if (networks.Count == 0)
        {
            return false;
        }

        foreach (var network in networks)
        {
            if (network.Contains(normalized))
            {
                return true;
            }
        }

        return false;
    }
}
