/*
 * Turns saved forwarded-header settings into the ForwardedHeadersOptions the framework middleware
 * takes. Bad entries produce human-readable warnings instead of exceptions, and
 * DynamicForwardedHeadersMiddleware logs those warnings before building from the options.
 * TryParseCidr is also used by the management allowlist matcher. It masks the address down to its
 * network before creating an IPNetwork, so an entry written with host bits set is accepted.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// A <see cref="ForwardedHeadersSettings"/> turned into the
/// <see cref="ForwardedHeadersOptions"/> <c>UseForwardedHeaders</c> consumes,
/// together with warnings about entries that were ignored.
/// </summary>
public static class ForwardedHeadersSetup
{
    public static (ForwardedHeadersOptions Options, IReadOnlyList<string> Warnings) Build(ForwardedHeadersSettings settings)
    {
        var warnings = new List<string>();
        // X-Forwarded-For and X-Forwarded-Proto are always honoured; X-Forwarded-Host only on
        // opt-in.
        var headers = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
        if (settings.UseForwardedHost)
        {
            headers |= ForwardedHeaders.XForwardedHost;
        }

        var options = new ForwardedHeadersOptions
        {
            ForwardedHeaders = headers,
            ForwardLimit = settings.ForwardLimit > 0 ? settings.ForwardLimit : 1,
        };

        // ASP.NET Core trusts the loopback interfaces by default; only the
        // configured proxies and networks are to be trusted.
        options.KnownProxies.Clear();
        options.KnownIPNetworks.Clear();

        if (settings.TrustAllProxies)
        {
            // Two zero-length prefixes together contain every IPv4 and every IPv6 address. In this
            // branch the configured KnownProxies and KnownNetworks are not read at all.
            options.KnownIPNetworks.Add(new System.Net.IPNetwork(System.Net.IPAddress.Any, 0));
            options.KnownIPNetworks.Add(new System.Net.IPNetwork(System.Net.IPAddress.IPv6Any, 0));
            warnings.Add("TeldaBex:ForwardedHeaders:TrustAllProxies is ON — X-Forwarded-For is accepted from any caller. Any client that can reach this listener directly can now forge its source address in the audit log and bypass the login rate limiter. Name the proxy in KnownProxies/KnownNetworks instead wherever its address is stable.");
        }
        else
        {
            foreach (var entry in settings.KnownProxies)
            {
                // A null entry trims to null and fails to parse, so it produces a warning rather
                // than an exception.
                if (System.Net.IPAddress.TryParse(entry?.Trim(), out var ip))
                {
                    options.KnownProxies.Add(ip);
                }
                else
                {
                    warnings.Add($"TeldaBex:ForwardedHeaders:KnownProxies entry '{entry}' is not a valid IP address; ignored.");
                }
            }

            foreach (var entry in settings.KnownNetworks)
            {
                if (TryParseCidr(entry, out var network))
                {
                    options.KnownIPNetworks.Add(network);
                }
                else
                {
                    warnings.Add($"TeldaBex:ForwardedHeaders:KnownNetworks entry '{entry}' is not valid CIDR; ignored.");
                }
            }

            // Only reached when every entry was invalid or none were given. The options are still
            // returned, so the middleware runs but trusts no one.
            if (options.KnownProxies.Count == 0 && options.KnownIPNetworks.Count == 0)
            {
                warnings.Add("TeldaBex:ForwardedHeaders is enabled but no KnownProxies or KnownNetworks are configured, so X-Forwarded-* will be ignored from every caller and client IPs will still be recorded as the proxy's address.");
            }
        }

        return (options, warnings);
    }

    public static bool TryParseCidr(string? value, out System.Net.IPNetwork network)
    {
        network = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Trim().Split('/');
        if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out var address))
        {
            return false;
        }

        // int.TryParse also takes a leading sign, so "-1" parses here and is then rejected by the
        // range check below.
        if (!int.TryParse(parts[1].Trim(), out var prefix))
        {
            return false;
        }

        var maxPrefix = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
        if (prefix < 0 || prefix > maxPrefix)
        {
            return false;
        }

        // System.Net.IPNetwork rejects a base address that has bits set beyond the prefix, so the
        // address is masked first.
        network = new System.Net.IPNetwork(MaskToPrefix(address, prefix), prefix);
        return true;
    }

    /// <summary>
    /// Clears the host bits of <paramref name="addr"/>, so that "10.4.0.99/24"
    /// becomes the network 10.4.0.0/24.
    /// </summary>
    private static System.Net.IPAddress MaskToPrefix(System.Net.IPAddress addr, int prefix)
    {
        var bytes = addr.GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++)
        {
            var bitsInByte = i * 8;
            if (prefix >= bitsInByte + 8)
            {
                continue;
            }

            // The shift is done in int, so 0xFF << 4 is 0xFF0. The byte cast keeps the low 8 bits,
            // 0xF0.
            bytes[i] = prefix <= bitsInByte ? (byte)0 : (byte)(bytes[i] & (0xFF << (8 - (prefix - bitsInByte))));
        }

        return new System.Net.IPAddress(bytes);
    }
}
