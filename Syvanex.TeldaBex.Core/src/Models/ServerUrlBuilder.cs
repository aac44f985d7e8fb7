/*
 * Turns a name typed by a user into a bare host, then combines it with the Kestrel ports to form
 * base URLs. NormalizeFqdn strips the input, and ValidateHostname reports the first rule the
 * result breaks. The two Build methods differ only in which enabled port they try first. Default
 * ports 80 and 443 are left out of the URL.
 */
using System;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Builds the server's base URLs from the name clients use to reach it and the configured ports.
/// </summary>
public static class ServerUrlBuilder
{
    /// <summary>
    /// Reduces user input to a bare host name: drops any scheme, path, single port suffix and
    /// trailing dot.
    /// </summary>
    public static string NormalizeFqdn(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }
        var host = input.Trim();
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            host = host[(scheme + 3)..];
        }
        // Cutting at the first slash leaves "ca.example.com:8443".
        var slash = host.IndexOf('/');
        if (slash >= 0)
        {
            host = host[..slash];
        }
        var colon = host.IndexOf(':');
        // The port is cut only when exactly one colon remains, giving "ca.example.com". Text with
        // two or more colons, such as a bare IPv6 address, is kept whole.
        if (colon >= 0 && host.IndexOf(':', colon + 1) < 0)
        {
            host = host[..colon];
        }
        // A trailing dot is removed, so "host.example.com." becomes "host.example.com".
        return host.Trim().TrimEnd('.');
    }

    /// <summary>An error message for an unacceptable host name, or null when it is acceptable.</summary>
    public static string? ValidateHostname(string? host)
    {
        // Blank or null input yields no error.
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }
        if (host.Contains('*'))
        {
            return "Wildcards are not allowed — enter the single name clients use to reach this server.";
        }
        if (host.Length > 253)
        {
            return "A hostname can be at most 253 characters.";
        }
        // Each dot-separated label is checked in turn. A leading, trailing or doubled dot produces
        // an empty label, which fails.
        foreach (var label in host.Split('.'))
        {
            if (label.Length == 0 || label.Length > 63)
            {
                return "'" + host + "' is not a valid hostname (empty or over-long label).";
            }
            if (label[0] == '-' || label[^1] == '-')
            {
                return "'" + host + "' is not a valid hostname (a label cannot start or end with '-').";
            }
            foreach (var ch in label)
            {
                // Only ASCII letters, digits, '-' and '_' pass, so colons and non-ASCII letters
                // are rejected.
                if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_')
                {
                    return $"'{host}' is not a valid hostname (unexpected character '{ch}').";
                }
            }
        }
        return null;
    }

    /// <summary>The base URL preferring HTTP, falling back to HTTPS when only that is enabled.</summary>
    public static string BuildHttpBase(string? fqdn, KestrelServerSettings kestrel)
    {
        var host = NormalizeFqdn(fqdn);
        // An empty host gives an empty URL rather than a scheme with no host.
        if (string.IsNullOrEmpty(host))
        {
            return string.Empty;
        }
        if (kestrel.HttpPort > 0)
        {
            return kestrel.HttpPort != 80 ? $"http://{host}:{kestrel.HttpPort}" : "http://" + host;
        }
        if (kestrel.HttpsPort > 0)
        {
            return kestrel.HttpsPort != 443 ? $"https://{host}:{kestrel.HttpsPort}" : "https://" + host;
        }
        // With both ports disabled, the result is plain HTTP with no port.
        return "http://" + host;
    }

    /// <summary>The base URL preferring HTTPS, falling back to HTTP when only that is enabled.</summary>
    public static string BuildHttpsBase(string? fqdn, KestrelServerSettings kestrel)
    {
        var host = NormalizeFqdn(fqdn);
        if (string.IsNullOrEmpty(host))
        {
            return string.Empty;
        }
        if (kestrel.HttpsPort > 0)
        {
            return kestrel.HttpsPort != 443 ? $"https://{host}:{kestrel.HttpsPort}" : "https://" + host;
        }
        if (kestrel.HttpPort > 0)
        {
            return kestrel.HttpPort != 80 ? $"http://{host}:{kestrel.HttpPort}" : "http://" + host;
        }
        // With both ports disabled, the result is HTTPS with no port.
        return "https://" + host;
    }
}
