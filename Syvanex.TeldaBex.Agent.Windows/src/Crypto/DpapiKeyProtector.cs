/*
 * Encrypts and decrypts byte arrays with Windows DPAPI in machine scope and no extra entropy, so
 * only this machine can reverse the result.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Syvanex.TeldaBex.Agent.Core.Crypto;

namespace Syvanex.TeldaBex.Agent.Windows.Crypto;

/// <summary>
/// Windows DPAPI implementation of <see cref="IKeyProtector"/>.
/// </summary>
/// <remarks>Uses <see cref="DataProtectionScope.LocalMachine"/>: protected data can only be
/// unprotected on the same machine.</remarks>
[SupportedOSPlatform("windows")]
public sealed class DpapiKeyProtector : IKeyProtector
{
    /// <inheritdoc />
    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // With LocalMachine scope and no entropy, any process on this machine can unprotect the
        // result.
        return ProtectedData.Protect(plaintext, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);
    }

    /// <inheritdoc />
    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        // Ciphertext from another machine or damaged data makes this throw a
        // CryptographicException.
        return ProtectedData.Unprotect(ciphertext, optionalEntropy: null, scope: DataProtectionScope.LocalMachine);
    }
}
