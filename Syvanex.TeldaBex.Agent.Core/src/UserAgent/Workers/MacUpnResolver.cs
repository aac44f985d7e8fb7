/*
 * Finds a macOS account's user principal name by running dscl against the directory search node
 * and pulling the userPrincipalName attribute from its output. ResolveAsync tries that lookup once
 * and otherwise returns the account name unchanged. Lookup failures, including process errors, are
 * logged at debug level and never reach the caller.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

/// <summary>
/// macOS UPN resolution. macOS has no <c>WindowsIdentity.UserPrincipalName</c>, so the
/// UPN is read from the Directory Service record; when none is found the bare
/// account name is used instead.
/// </summary>
public static partial class MacUpnResolver
{
    /// <summary>
    /// Resolve the tokened local account's UPN via its Directory Service record,
    /// falling back to the bare account name.
    /// </summary>
    public static async Task<string> ResolveAsync(
        string account, IProcessRunner runner, ILogger logger, CancellationToken ct = default)
    {
        var upn = await TryReadDirectoryUpnAsync(account, runner, logger, ct);
        // On a null lookup result, "jdoe" is simply returned as "jdoe".
        if (!string.IsNullOrWhiteSpace(upn)) return upn;
        logger.LogDebug("No directory userPrincipalName for '{Account}'; using the bare account name.", account);
        return account;
    }

    /// <summary>
    /// Read the account's UPN from its Directory Service record via
    /// <c>dscl /Search -read</c> (the <c>dsAttrTypeNative:userPrincipalName</c>
    /// attribute). Best-effort: any failure returns null so a token is still
    /// minted from the bare account name rather than failing.
    /// </summary>
    private static async Task<string?> TryReadDirectoryUpnAsync(
        string account, IProcessRunner runner, ILogger logger, CancellationToken ct)
    {
        try
        {
            // The account is appended to "/Users/" and passed as a separate argument together with
            // the native attribute name to read.
            var result = await runner.RunAsync(
                "/usr/bin/dscl", ["/Search", "-read", "/Users/" + account, "dsAttrTypeNative:userPrincipalName"], ct: ct);
            // An unsuccessful run, for instance when no record exists, is treated as no UPN.
            if (!result.Success) return null;
            var match = UpnAttributeRegex().Match(result.StdOut);
            if (match.Success)
            {
                var value = match.Groups[1].Value.Trim();
                // A value without '@' is not taken as a UPN and falls through to null.
                if (value.Contains('@'))
                {
                    logger.LogDebug(
                        "Resolved UPN '{Upn}' from the Directory Service record for '{Account}'.", value, account);
                    return value;
                }
            }
        }
        catch (Exception ex)
        {
            // Launch errors and cancellation are logged and swallowed, leaving the null return
            // below.
            logger.LogDebug(ex, "dscl UPN lookup failed for account '{Account}'.", account);
        }

        return null;
    }

    [GeneratedRegex("userPrincipalName:\\s*(\\S+)")]
    private static partial Regex UpnAttributeRegex();
}
