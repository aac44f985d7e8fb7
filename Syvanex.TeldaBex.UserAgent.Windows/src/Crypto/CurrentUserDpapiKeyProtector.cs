/*
 * Encrypts and decrypts byte arrays with Windows DPAPI under the current user's scope with no
 * extra entropy. Unprotect only accepts Protect output made for the same account and throws
 * CryptographicException otherwise.
 */
using System.Security.Cryptography;
using Syvanex.TeldaBex.Agent.Core.Crypto;

namespace Syvanex.TeldaBex.UserAgent.Windows.Crypto;

/// <summary>
/// <see cref="DataProtectionScope.CurrentUser"/> DPAPI — protected data is
/// only decryptable by the same Windows user account.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CurrentUserDpapiKeyProtector : IKeyProtector {
  public byte[] Protect (byte[] plaintext) =>
    ProtectedData.Protect(plaintext, optionalEntropy: null, DataProtectionScope.CurrentUser);

  public byte[] Unprotect (byte[] ciphertext) =>
    ProtectedData.Unprotect(ciphertext, optionalEntropy: null, DataProtectionScope.CurrentUser);
}
