/*
 * Picks the UPN to report for the signed-in Windows user: the UPN found, when there is one, or
 * else the account name with any DOMAIN\ prefix removed, as the macOS resolver falls back to the
 * bare account name.
 */
namespace Syvanex.TeldaBex.UserAgent.Windows.Workers;

public static class WindowsUpnFormat {
  /// <summary>"jdoe@corp.example" stays as it is; with no UPN, "CORP\jdoe" becomes "jdoe".</summary>
  public static string Resolve (string? upn, string accountName) {
    if (!string.IsNullOrWhiteSpace(upn)) { return upn.Trim(); }
    var slash = accountName.LastIndexOf('\\');
    return slash >= 0 ? accountName[(slash + 1)..] : accountName;
  }
}
