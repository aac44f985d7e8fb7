/*
 * Encrypts and decrypts a backup stream with a passphrase. Encryption writes a 32-byte header,
 * reads the input in 1 MiB chunks and seals each chunk with AES-GCM under a key derived from the
 * passphrase and a fresh salt. Decryption reads the header, derives the same key with the stored
 * iteration count and opens the chunks with the same counter sequence. Both sides must walk the
 * chunks from counter zero in the same order, or a tag check fails.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Syvanex.TeldaBex.Web.Infrastructure;

// Streaming AES-256-GCM encryption for an already-compressed backup archive, so the
// file at rest is never plaintext. Written and parsed in one place (no external tool
// dependency for restore-rebuild).
//
//   TELDABEX1  ·  int32 LE iterations  ·  16-byte salt  ·  4-byte nonce prefix
//   then per chunk: int32 LE plaintext-length  ·  16-byte GCM tag  ·  ciphertext
//
// Key: PBKDF2-HMAC-SHA256(passphrase, salt, 210,000, 32 bytes). Each chunk uses the
// unique 12-byte nonce prefix(4) || counter(8 LE) and tag over its ciphertext only, so
// a reordered archive fails authentication. The derived key is zeroed after use.
public static class BackupArchiveCipher
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TELDABEX1");
    private const int Pbkdf2Iterations = 210_000;
    private const int SaltLen = 16;
    private const int NoncePrefixLen = 4;
    private const int TagLen = 16;
    private const int ChunkSize = 1 << 20; // 1 MiB

    /// <summary>
    /// Thrown when the passphrase is wrong or the archive does not authenticate (GCM
    /// tag mismatch or a structurally broken header).
    /// </summary>
    public sealed class InvalidPassphraseOrCorruptException : Exception
    {
        /// <summary>
        /// The optional inner exception keeps the AES-GCM tag mismatch when that caused the
        /// failure.
        /// </summary>
        public InvalidPassphraseOrCorruptException(Exception? inner = null)
            : base("The passphrase is incorrect or the backup archive is corrupt.", inner)
        {
        }
    }

    public static async Task EncryptAsync(Stream plaintext, Stream output, string passphrase, CancellationToken ct = default)
    {
        // A fresh random salt gives each archive its own derived key, so every archive can restart
        // the chunk counter at zero.
        var salt = RandomNumberGenerator.GetBytes(SaltLen);
        var noncePrefix = RandomNumberGenerator.GetBytes(NoncePrefixLen);
        var key = DeriveKey(passphrase, salt, Pbkdf2Iterations);
        try
        {
            await output.WriteAsync(Magic, ct);
            await output.WriteAsync(Int32Le(Pbkdf2Iterations), ct);
            await output.WriteAsync(salt, ct);
            await output.WriteAsync(noncePrefix, ct);

            using var aes = new AesGcm(key, TagLen);
            var buf = new byte[ChunkSize];
            long counter = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // ReadAtLeastAsync returns fewer than ChunkSize bytes only at the end of input, so
                // a 2.5 MiB input becomes chunks of 1 MiB, 1 MiB and 0.5 MiB, and an empty input
                // writes only the header.
                var read = await plaintext.ReadAtLeastAsync(buf, ChunkSize, throwOnEndOfStream: false, ct);
                if (read == 0) break;
                var cipher = new byte[read];
                var tag = new byte[TagLen];
                aes.Encrypt(NonceFor(noncePrefix, counter), buf.AsSpan(0, read), cipher, tag);
                await output.WriteAsync(Int32Le(read), ct);
                await output.WriteAsync(tag, ct);
                await output.WriteAsync(cipher, ct);
                counter++;
                // A short chunk means the input is exhausted, which saves a final read; an input
                // of exactly 2 MiB still needs one more read that returns 0.
                if (read < ChunkSize) break;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static async Task DecryptAsync(Stream input, Stream output, string passphrase, CancellationToken ct = default)
    {
        // 8 magic bytes, 4 iteration bytes, 16 salt bytes and 4 prefix bytes, 32 in all.
        var header = new byte[Magic.Length + 4 + SaltLen + NoncePrefixLen];
        await input.ReadExactlyAsync(header, ct);
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidPassphraseOrCorruptException();
        var iterations = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(Magic.Length, 4));
        var salt = header[(Magic.Length + 4)..(Magic.Length + 4 + SaltLen)];
        var noncePrefix = header[(Magic.Length + 4 + SaltLen)..];

        // Uses the iteration count stored in the header rather than the constant, so the key
        // matches whatever count the archive was written with.
        var key = DeriveKey(passphrase, salt, iterations);
        try
        {
            using var aes = new AesGcm(key, TagLen);
            var lenBuf = new byte[4];
            var tag = new byte[TagLen];
            long counter = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var got = await input.ReadAtLeastAsync(lenBuf, 4, throwOnEndOfStream: false, ct);
                // Running out of input exactly at a chunk boundary ends the loop; a partial length
                // field counts as corruption.
                if (got == 0) break;          // clean end of archive
                if (got < 4) throw new InvalidPassphraseOrCorruptException();
                var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
                // Encryption never writes a chunk above 1 MiB or of zero length, so such a length
                // marks a damaged or foreign archive and is rejected before any buffer is
                // allocated.
                if (len <= 0 || len > ChunkSize) throw new InvalidPassphraseOrCorruptException();
                await input.ReadExactlyAsync(tag, ct);
                var cipher = new byte[len];
                await input.ReadExactlyAsync(cipher, ct);
                var plain = new byte[len];
                try
                {
                    // A wrong passphrase gives a different key, so the first chunk's tag check
                    // fails before any plaintext is written.
                    aes.Decrypt(NonceFor(noncePrefix, counter), cipher, tag, plain);
                }
                catch (AuthenticationTagMismatchException inner)
                {
                    throw new InvalidPassphraseOrCorruptException(inner);
                }
                await output.WriteAsync(plain, ct);
                counter++;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt, int iterations = Pbkdf2Iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, 32);

    private static byte[] NonceFor(byte[] prefix, long counter)
    {
        var n = new byte[12];
        prefix.CopyTo(n, 0);
        // Bytes 4 to 11 hold the counter in little-endian order: counter 1 gives 01 followed by
        // seven zero bytes.
        BinaryPrimitives.WriteInt64LittleEndian(n.AsSpan(4), counter);
        return n;
    }

    private static byte[] Int32Le(int value)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, value);
        return b;
    }
}
