/*
 * Encrypts and decrypts a token string with AES-GCM under a key bound to a Guid. Protect and
 * Unprotect share DeriveKey and a nonce‖tag‖ciphertext base64url layout, so a value only
 * round-trips with the same Guid.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Envelope-encrypts TeldaBex device tokens stored in per-instance config files.
/// Uses AES-GCM with a 256-bit key derived from the config instance id (Guid).
///
/// This is defence-in-depth alongside DPAPI for device.json; instance config
/// token fields historically stored bearer tokens as plaintext JSON.
/// </summary>
public static class AgentConfigTokenCipher
{
    /// <summary>
    /// Mixed into key derivation; changing it makes every previously protected token undecryptable.
    /// </summary>
    public const string Discriminator = "teldabex-agent-config-v1";
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static string Protect(Guid siteId, string plaintextToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(plaintextToken);
        var key = DeriveKey(siteId);
        // A fresh nonce per call makes repeated Protect calls on one token give different outputs;
        // the nonce travels inside the blob.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var tag = new byte[TagBytes];
        var plaintext = Encoding.UTF8.GetBytes(plaintextToken);
        // GCM ciphertext is exactly as long as the plaintext.
        var cipher = new byte[plaintext.Length];

        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, plaintext, cipher, tag);

        // Layout is nonce at bytes 0–11, tag at 12–27, then ciphertext; a 10-byte token gives a
        // 38-byte blob.
        var blob = new byte[NonceBytes + TagBytes + cipher.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, NonceBytes);
        cipher.CopyTo(blob, NonceBytes + TagBytes);
        return Base64UrlEncode(blob);
    }

    public static string Unprotect(Guid siteId, string protectedBase64Url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedBase64Url);
        var blob = Base64UrlDecode(protectedBase64Url);
        // Exactly 28 bytes passes, leaving empty ciphertext that decrypts to an empty string if
        // the tag verifies.
        if (blob.Length < NonceBytes + TagBytes)
        {
            throw new CryptographicException("Protected token blob is too short to be valid.");
        }
        var key = DeriveKey(siteId);
        var nonce = blob[..NonceBytes];
        var tag = blob[NonceBytes..(NonceBytes + TagBytes)];
        var cipher = blob[(NonceBytes + TagBytes)..];
        var plaintext = new byte[cipher.Length];

        using var aes = new AesGcm(key, TagBytes);
        // Throws a CryptographicException when the Guid differs or any blob byte was altered.
        aes.Decrypt(nonce, cipher, tag, plaintext);
        return Encoding.UTF8.GetString(plaintext);
    }

    private static byte[] DeriveKey(Guid siteId)
    {
        // 16 Guid bytes plus the discriminator are hashed to 32 bytes, giving an AES-256 key.
        var idBytes = siteId.ToByteArray();
        var discriminatorBytes = Encoding.UTF8.GetBytes(Discriminator);
        var material = new byte[idBytes.Length + discriminatorBytes.Length];
        idBytes.CopyTo(material, 0);
        discriminatorBytes.CopyTo(material, idBytes.Length);
        return SHA256.HashData(material);
    }

    private static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static byte[] Base64UrlDecode(string input)
    {
        var padded = input.Replace('-', '+').Replace('_', '/');
        // Restores trimmed padding: a 38-byte blob encodes to 51 characters, 51 % 4 = 3, so one
        // '=' is added; remainder 1 cannot occur in valid base64.
        padded += (padded.Length % 4) switch { 2 => "==", 3 => "=", 0 => "", _ => throw new CryptographicException("Protected token is not valid base64url.") };
        return Convert.FromBase64String(padded);
    }
}
