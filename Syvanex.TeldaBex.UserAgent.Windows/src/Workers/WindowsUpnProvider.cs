/*
 * Works out the signed-in user's UPN from the current Windows token's UPN claim or, failing that,
 * from a directory lookup that is time-limited and cached in static fields shared by all
 * instances. The value found, or null, is passed to WindowsUpnFormat.Resolve with the account name
 * to give the final result.
 */
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

namespace Syvanex.TeldaBex.UserAgent.Windows.Workers;

/// <summary>
/// Extracts the user's UPN from the current Windows identity. Two sources
/// are tried in order:
///
/// 1. The http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn claim
///    on the current WindowsIdentity.
///
/// 2. AD fallback via UserPrincipal.Current, reading the userPrincipalName
///    attribute.
///
/// The AD-resolved value is cached for the process lifetime because identity
/// is stable.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsUpnProvider : IUpnProvider {
  private static readonly object CacheLock = new();
  /// <summary>
  /// Only non-blank lookup results are stored, so a failed or timed-out lookup is retried on the
  /// next call that has no claim.
  /// </summary>
  private static string? _cachedAdUpn;

  public string? GetUpn () {
    using var identity = WindowsIdentity.GetCurrent();

    // Prefer the UPN claim if present, else fall back to a cached
    // AD-resolved value.
    var upn = identity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn")?.Value
      ?? TryResolveAdUpn();

    // upn is null when both the claim and the lookup give nothing; identity.Name is always passed
    // as well.
    return WindowsUpnFormat.Resolve(upn, identity.Name);
  }

  /// <summary>
  /// One-shot AD lookup of the canonical UPN. Caches the result. Bounded
  /// to a 3 second wall-clock via Task.Wait so a non-domain machine where
  /// LDAP can't reach a domain controller doesn't hang the agent for tens
  /// of seconds.
  /// </summary>
  /// <remarks>
  /// We read UserPrincipalName rather than synthesising the UPN from
  /// SamAccountName, since the two can differ.
  /// </remarks>
  private static string? TryResolveAdUpn () {
    lock (CacheLock) {
      if (_cachedAdUpn != null) { return _cachedAdUpn; }
    }

    // Runs the lookup on a pool thread so the wait can be bounded. Exceptions become null inside
    // the task, so reading task.Result cannot throw.
    var task = System.Threading.Tasks.Task.Run(() => {
      try {
        using var principal = UserPrincipal.Current;
        return principal?.UserPrincipalName;
      }
      catch {
        return null;
      }
    });

    // A lookup still running after 3 seconds counts as no result.
    var resolved = task.Wait(TimeSpan.FromSeconds(3)) ? task.Result : null;
    if (string.IsNullOrWhiteSpace(resolved)) { return null; }

    lock (CacheLock) { _cachedAdUpn = resolved; }
    return resolved;
  }
}
