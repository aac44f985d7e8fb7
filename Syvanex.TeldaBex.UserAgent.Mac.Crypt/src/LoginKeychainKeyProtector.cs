/*
 * Encrypts and decrypts byte blobs with AES-256-GCM under one master key that is kept in the
 * user's login keychain and cached in memory once fetched. Protect and Unprotect both call
 * GetOrCreateMasterKey, which first tries the cached key, then reads the key from the keychain
 * through the `security` command, and otherwise generates a new key and stores it. Every blob is
 * self-contained as nonce, then tag, then ciphertext.
 */
namespace Syvanex.TeldaBex.UserAgent.Mac.Crypto;

using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Platform;

/// <summary>
/// macOS <see cref="IKeyProtector"/> backed by the per-user login keychain.
///
/// <para>
/// A random AES-256-GCM master key is generated on first use and stored as a
/// generic-password item in the login keychain via the
/// <c>security</c> command. The login keychain is unlocked automatically at
/// login, so the protection is per logged-in user and requires no user
/// interaction in normal operation — matching the Windows DPAPI CurrentUser
/// behaviour.
/// </para>
///
/// <para>
/// Blob layout (nonce 12 || tag 16 || ciphertext), with the key fetched and
/// base64-encoded for argument passing. Built entirely on framework APIs — no
/// third-party cryptography.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class LoginKeychainKeyProtector : IKeyProtector
{
    /// <summary>
    /// Account and Service together identify the keychain item for both the read and the store, so
    /// changing either one makes the old key unfindable and causes a new key to be created, after
    /// which earlier blobs no longer decrypt.
    /// </summary>
    private const string Account = "teldabex-useragent";
    private const string Service = "teldabex-user-key-protector";
    /// <summary>
    /// The nonce and tag sizes fix the blob offsets that Unprotect slices by, so they must match
    /// between writing and reading.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IProcessRunner _runner;
    private readonly ILogger<LoginKeychainKeyProtector> _logger;
    private readonly string _keychain;
    private readonly object _lock = new();
    /// <summary>
    /// Holds the master key after the first lookup or creation; it is only written inside the lock
    /// in GetOrCreateMasterKey.
    /// </summary>
    private byte[]? _masterKey;

    public LoginKeychainKeyProtector(IProcessRunner runner, ILogger<LoginKeychainKeyProtector> logger)
    {
        this._runner = runner;
        this._logger = logger;
        // The keychain path is resolved once, so a keychain file created after construction is not
        // picked up.
        this._keychain = ResolveLoginKeychain();
    }

    /// <inheritdoc />
    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var key = this.GetOrCreateMasterKey();

        // A fresh random nonce on every call means encrypting the same plaintext twice gives
        // different blobs.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var ciphertext = new byte[plaintext.Length];

        using (var aesGcm = new AesGcm(key, TagSize))
        {
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }

        // Blob length is 28 bytes plus the plaintext length; for example, a 10-byte plaintext
        // becomes a 38-byte blob.
        var blob = new byte[NonceSize + TagSize + ciphertext.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, NonceSize);
        ciphertext.CopyTo(blob, NonceSize + TagSize);
        return blob;
    }

    /// <inheritdoc />
    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        // The 28-byte minimum is nonce plus tag; a blob of exactly 28 bytes decrypts to an empty
        // array.
        if (ciphertext.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Protected blob is too short to be valid.");
        }

        var key = this.GetOrCreateMasterKey();
        var nonce = ciphertext.AsSpan(0, NonceSize);
        var tag = ciphertext.AsSpan(NonceSize, TagSize);
        var body = ciphertext.AsSpan(NonceSize + TagSize);
        var plaintext = new byte[body.Length];

        using var aesGcm = new AesGcm(key, TagSize);
        // Decrypt throws a CryptographicException when the tag does not verify, for example on a
        // tampered blob or a different key, so no unverified plaintext is returned.
        aesGcm.Decrypt(nonce, body, tag, plaintext);
        return plaintext;
    }

    private byte[] GetOrCreateMasterKey()
    {
        // The lock stops concurrent first calls from each generating and storing a different key.
        lock (this._lock)
        {
            if (this._masterKey != null)
            {
                return this._masterKey;
            }

            var existing = this.TryReadMasterKey();
            if (existing != null)
            {
                this._masterKey = existing;
                return this._masterKey;
            }

            // A 32-byte key selects AES-256.
            var key = RandomNumberGenerator.GetBytes(32);
            // The key is stored before it is cached, so if storing throws, the cache stays null
            // and the next call tries again.
            this.StoreMasterKey(key);
            this._logger.LogInformation("Created a new Syvanex TeldaBex user key-protector master key in the login keychain.");
            this._masterKey = key;
            return this._masterKey;
        }
    }

    /// <summary>
    /// Returns null when no key is stored (exit 44) or the command prints nothing; the caller then
    /// creates a new key. Any other failure throws, so an existing key is never replaced.
    /// </summary>
    private byte[]? TryReadMasterKey()
    {
        try
        {
            var result = this._runner.RunAsync(
                "/usr/bin/security",
                new[] { "find-generic-password", "-a", Account, "-s", Service, "-w", this._keychain },
                null,
                CancellationToken.None).GetAwaiter().GetResult();

            if (result.Success)
            {
                // The -w option prints only the stored secret, and Trim drops the trailing newline
                // before decoding.
                var b64 = result.StdOut.Trim();
                if (!string.IsNullOrWhiteSpace(b64))
                {
                    return Convert.FromBase64String(b64);
                }
            }
            else if (result.ExitCode != 44) // 44: no master key stored yet
            {
                throw new CryptographicException("security find-generic-password failed (exit " + result.ExitCode + "): " + result.StdErr.Trim());
            }
        }
        catch (Exception ex)
        {
            this._logger.LogDebug(ex, "Could not read the existing user key-protector master key.");
            throw new CryptographicException("Could not read the existing user key-protector master key from the login keychain.", ex);
        }

        return null;
    }

    private void StoreMasterKey(byte[] key)
    {
        var b64 = Convert.ToBase64String(key);
        var result = this._runner.RunAsync(
            "/usr/bin/security",
            new[] { "add-generic-password", "-U", "-a", Account, "-s", Service, "-w", b64, this._keychain },
            null,
            CancellationToken.None).GetAwaiter().GetResult();

        if (!result.Success)
        {
            throw new CryptographicException("Failed to store the user key-protector master key in the login keychain: " + result.StdErr.Trim());
        }
    }

    /// <summary>
    /// Resolves the login keychain file. Modern macOS uses
    /// <c>login.keychain-db</c>; older systems use <c>login.keychain</c>.
    /// </summary>
    private static string ResolveLoginKeychain()
    {
        // Resolves to ~/Library/Keychains under the user's profile folder.
        var keychains = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Keychains");
        var db = System.IO.Path.Combine(keychains, "login.keychain-db");
        var legacy = System.IO.Path.Combine(keychains, "login.keychain");

        if (System.IO.File.Exists(db))
        {
            return db;
        }

        if (System.IO.File.Exists(legacy))
        {
            return legacy;
        }

        // When neither file exists, the modern file name is used.
        return db; // default name
    }
}
