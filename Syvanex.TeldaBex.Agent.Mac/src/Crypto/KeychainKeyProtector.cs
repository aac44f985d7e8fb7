/*
 * Encrypts and decrypts byte blobs with AES-GCM under one 256-bit master key that lives in the
 * System keychain and is cached in memory after first use. Protect and Unprotect both obtain the
 * key through GetOrCreateMasterKey, which reads the keychain item via the security tool and
 * creates and stores a fresh key only when none exists yet. Protect writes a 28-byte header
 * (nonce, then tag) ahead of the ciphertext, and Unprotect slices the same offsets back out.
 * Keychain access runs synchronously by blocking on the process runner.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Crypto;

/// <summary>
/// Protects data on native macOS with a per-host AES-256-GCM key held as a generic password
/// item in the System keychain (<c>security add/find-generic-password</c>). A protected blob is
/// the nonce, then the tag, then the ciphertext.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class KeychainKeyProtector : IKeyProtector
{
    private const string SystemKeychain = "/Library/Keychains/System.keychain";
    private const string Account = "teldabex-agent";
    private const string Service = "teldabex-key-protector";
    /// <summary>
    /// The nonce and tag sizes fix the blob header: the tag starts at offset 12 and the ciphertext
    /// at offset 28.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IProcessRunner _runner;
    private readonly ILogger<KeychainKeyProtector> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first Protect or Unprotect; afterwards it holds the key for the life of this
    /// instance and is only read or written under _lock.
    /// </summary>
    private byte[]? _masterKey;

    public KeychainKeyProtector(IProcessRunner runner, ILogger<KeychainKeyProtector> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        byte[] key = GetOrCreateMasterKey();
        // A fresh random nonce per call keeps the same key from encrypting two messages under one
        // nonce, which GCM needs in order to stay secure.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] tag = new byte[TagSize];
        byte[] ciphertext = new byte[plaintext.Length];

        using AesGcm aesGcm = new(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // A 5-byte plaintext gives 12 + 16 + 5 = 33 bytes, laid out as nonce [0..12), tag [12..28)
        // and ciphertext [28..33).
        byte[] blob = new byte[NonceSize + TagSize + ciphertext.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, NonceSize);
        ciphertext.CopyTo(blob, NonceSize + TagSize);
        return blob;
    }

    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);

        // Anything under 28 bytes cannot hold a nonce and a tag; exactly 28 bytes is accepted and
        // decrypts to an empty array.
        if (ciphertext.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Protected blob is too short to be valid.");
        }

        byte[] key = GetOrCreateMasterKey();
        ReadOnlySpan<byte> nonce = ciphertext.AsSpan(0, NonceSize);
        ReadOnlySpan<byte> tag = ciphertext.AsSpan(NonceSize, TagSize);
        ReadOnlySpan<byte> data = ciphertext.AsSpan(NonceSize + TagSize);

        byte[] plaintext = new byte[data.Length];
        using AesGcm aesGcm = new(key, TagSize);
        // Throws a CryptographicException when the tag does not match, for example after a byte of
        // the blob was altered or when a different master key is in use.
        aesGcm.Decrypt(nonce, data, tag, plaintext);
        return plaintext;
    }

    private byte[] GetOrCreateMasterKey()
    {
        // The lock makes concurrent first calls share one read-or-create pass, so at most one new
        // key is generated and stored per instance.
        lock (_lock)
        {
            if (_masterKey is not null)
            {
                return _masterKey;
            }

            byte[]? existing = TryReadMasterKey();
            if (existing is not null)
            {
                _masterKey = existing;
                return _masterKey;
            }

            // 32 random bytes select AES-256 when passed to AesGcm.
            byte[] newKey = RandomNumberGenerator.GetBytes(32);
            // The key is stored before it is cached, so a failed store throws and leaves
            // _masterKey null for the next attempt.
            StoreMasterKey(newKey);
            _logger.LogInformation("Created new Syvanex TeldaBex key-protector master key in the System keychain.");
            _masterKey = newKey;
            return _masterKey;
        }
    }

    private byte[]? TryReadMasterKey()
    {
        // Every failure inside this block, including a non-44 exit or output that is not valid
        // Base64, reaches the caller as a CryptographicException wrapping the cause.
        try
        {
            ProcessResult result = _runner.RunAsync(
                "/usr/bin/security",
                ["find-generic-password", "-a", Account, "-s", Service, "-w", SystemKeychain]).GetAwaiter().GetResult();

            if (result.Success)
            {
                // With -w the tool prints only the stored password, here the Base64 text of the
                // key.
                string encoded = result.StdOut.Trim();
                if (!string.IsNullOrWhiteSpace(encoded))
                {
                    return Convert.FromBase64String(encoded);
                }
            }
            else if (result.ExitCode != 44) // 44: no master key stored yet
            {
                throw new CryptographicException("security find-generic-password failed (exit " + result.ExitCode + "): " + result.StdErr.Trim());
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read existing key-protector master key.");
            throw new CryptographicException("Could not read existing key-protector master key from the System keychain.", ex);
        }

        // Null means the item does not exist yet (exit 44) or that it exists with blank content;
        // both lead the caller to create a new key.
        return null;
    }

    private void StoreMasterKey(byte[] key)
    {
        // The key is Base64-encoded because -w takes the password as a command-line string. -U
        // updates the item when it already exists.
        string encoded = Convert.ToBase64String(key);
        ProcessResult result = _runner.RunAsync(
            "/usr/bin/security",
            ["add-generic-password", "-U", "-a", Account, "-s", Service, "-w", encoded, SystemKeychain]).GetAwaiter().GetResult();

        if (!result.Success)
        {
            throw new CryptographicException("Failed to store key-protector master key in the System keychain: " + result.StdErr.Trim());
        }
    }
}
