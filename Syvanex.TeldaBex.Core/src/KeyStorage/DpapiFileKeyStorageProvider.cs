/*
 * Stores asymmetric private keys as encrypted PEM files, one "<reference>.key" file per key under
 * the configured directory, and decrypts them on each call to sign, derive a public key or export
 * PEM. Generation and both import paths funnel into PersistEncryptedKeyAsync, and every read path
 * goes through LoadDecryptedKeyPemAsync, which decrypts and hands the PEM text to BouncyCastle. On
 * Windows, encryption uses DPAPI with machine scope, reached by reflection. When that type is
 * absent or throws, and on every other platform, it uses AES-GCM with a 32-byte key kept in a
 * ".machine-secret" file in the same directory. Nothing is cached, so each operation re-reads and
 * re-decrypts its file.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.KeyStorage;

public sealed class DpapiFileKeyStorageProvider : IKeyStorageProvider
{
    private readonly KeyStorageOptions _options;
    private readonly ILogger<DpapiFileKeyStorageProvider> _logger;
    /// <summary>
    /// Used only by DeleteKeyAsync to produce overwrite noise. Key generation creates its own
    /// SecureRandom.
    /// </summary>
    private readonly SecureRandom _random;
    /// <summary>
    /// Static, so it serializes machine-key creation across all instances in this process, but not
    /// across processes.
    /// </summary>
    private static readonly object MachineKeyLock = new();

    public KeyStorageProvider ProviderType => KeyStorageProvider.DpapiFile;
    public bool SupportsExport => true;

    public DpapiFileKeyStorageProvider(
        IOptions<KeyStorageOptions> options,
        ILogger<DpapiFileKeyStorageProvider> logger)
    {
        _options = options.Value;
        _logger = logger;
        _random = new SecureRandom();
        // Ensures the directory exists before any key or machine-secret file is written into it.
        // It is a no-op when the directory already exists.
        Directory.CreateDirectory(_options.KeyDirectoryPath);
    }

    public async Task<string> GenerateKeyAsync(KeyAlgorithm algorithm, string keyName, CancellationToken ct = default)
    {
        _logger.LogInformation("Generating {Algorithm} key '{Name}'", algorithm, keyName);
        // The pair is generated in memory and only its private half is kept. The public key is
        // re-derived later from the private key by DerivePublicKey.
        var pair = GenerateKeyPair(algorithm);
        var pemPrivate = ExportPrivateKeyPem(pair.Private);
        var keyRef = BuildKeyReference(keyName);
        await PersistEncryptedKeyAsync(keyRef, pemPrivate, ct);
        return keyRef;
    }

    /// <summary>
    /// The PEM is stored as given without being parsed. A malformed key only surfaces when
    /// SignAsync or LoadPublicKeyAsync later reads it.
    /// </summary>
    public async Task<string> ImportKeyAsync(string privateKeyPem, string keyName, CancellationToken ct = default)
    {
        var keyRef = BuildKeyReference(keyName);
        await PersistEncryptedKeyAsync(keyRef, privateKeyPem, ct);
        return keyRef;
    }

    /// <summary>
    /// Unlike ImportKeyAsync, the reference is used verbatim as the file name stem, and an existing
    /// file at that reference is replaced.
    /// </summary>
    public async Task ImportKeyAtReferenceAsync(string keyReference, string privateKeyPem, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(keyReference))
            throw new ArgumentException("Key reference is required.", nameof(keyReference));

        await PersistEncryptedKeyAsync(keyReference, privateKeyPem, ct);
        _logger.LogInformation("Imported key at reference '{Ref}'", keyReference);
    }

    public async Task<byte[]> SignAsync(string keyReference, byte[] dataToSign, CancellationToken ct = default)
    {
        var key = await LoadPrivateKeyAsync(keyReference, ct);
        // The hash follows the key: RSA keys of any size sign with SHA-256, P-256 keys with
        // SHA-256, and P-384 keys with SHA-384.
        var algName = GetSignatureAlgorithm(key);
        var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner(algName);
        signer.Init(true, key);
        // The whole input is hashed and signed in one pass. The returned bytes are in whatever
        // encoding BouncyCastle's signer produces for that algorithm.
        signer.BlockUpdate(dataToSign, 0, dataToSign.Length);
        return signer.GenerateSignature();
    }

    public async Task<AsymmetricKeyParameter> LoadPublicKeyAsync(string keyReference, CancellationToken ct = default)
    {
        var privateKey = await LoadPrivateKeyAsync(keyReference, ct);
        // Needs the private key decrypted even though only the public half is returned.
        return DerivePublicKey(privateKey);
    }

    public async Task<string> ExportPrivateKeyPemAsync(string keyReference, CancellationToken ct = default)
    {
        return await LoadDecryptedKeyPemAsync(keyReference, ct);
    }

    public async Task DeleteKeyAsync(string keyReference, CancellationToken ct = default)
    {
        // A reference with no file is treated as already deleted and returns without logging.
        var path = KeyRefToPath(keyReference);
        if (!File.Exists(path))
            return;

        // The file is overwritten with random bytes of its own length before deletion. The int
        // cast assumes the file is under 2 GB.
        var noise = new byte[(int)new FileInfo(path).Length];
        _random.NextBytes(noise);
        await File.WriteAllBytesAsync(path, noise, ct);
        File.Delete(path);
        _logger.LogInformation("Deleted key '{Ref}'", keyReference);
    }

    private string BuildKeyReference(string keyName)
    {
        // Drops every character except letters, digits, '-' and '_'. For example "root ca/1"
        // becomes "rootca1-" followed by 32 hex digits. An empty or fully filtered name yields a
        // reference starting with "-".
        var safeName = string.Concat(keyName.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'));
        // The GUID suffix makes each call produce a new reference, so generating or importing
        // under the same name twice creates two separate files.
        return $"{safeName}-{Guid.NewGuid():N}";
    }

    private string KeyRefToPath(string keyReference) =>
        Path.Combine(_options.KeyDirectoryPath, keyReference + ".key");

    private async Task PersistEncryptedKeyAsync(string keyReference, string pemPrivate, CancellationToken ct)
    {
        var plain = Encoding.UTF8.GetBytes(pemPrivate);
        var encrypted = Encrypt(plain);
        var path = KeyRefToPath(keyReference);

        // Writing to a sibling ".tmp" file and then moving it over the target means a cancelled or
        // failed write leaves the ".tmp" behind instead of a truncated ".key".
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, encrypted, ct);
        File.Move(tmp, path, overwrite: true);
    }

    private async Task<string> LoadDecryptedKeyPemAsync(string keyReference, CancellationToken ct)
    {
        var path = KeyRefToPath(keyReference);
        // A missing file surfaces as CaOperationException for every operation except
        // DeleteKeyAsync.
        if (!File.Exists(path))
            throw new CaOperationException($"Key reference '{keyReference}' not found at '{path}'.");

        var encrypted = await File.ReadAllBytesAsync(path, ct);
        var plain = Decrypt(encrypted);
        return Encoding.UTF8.GetString(plain);
    }

    private async Task<AsymmetricKeyParameter> LoadPrivateKeyAsync(string keyReference, CancellationToken ct)
    {
        var pem = await LoadDecryptedKeyPemAsync(keyReference, ct);
        return ReadPrivateKey(pem);
    }

    private byte[] Encrypt(byte[] plaintext)
    {
        // The platform check picks the encryption path at each call, so key files written on one
        // OS are decrypted with that OS's path.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return EncryptDpapi(plaintext);

        return EncryptAesGcm(plaintext);
    }

    private byte[] Decrypt(byte[] data)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return DecryptDpapi(data);

        return DecryptAesGcm(data);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility",
        Justification = "DPAPI entry point guarded; on non-Windows this delegates to EncryptAesGcm instead.")]
    private byte[] EncryptDpapi(byte[] plaintext)
    {
        try
        {
            // Resolved by assembly-qualified name at run time. If that assembly is not loadable,
            // pdType is null and the code falls through to AES-GCM.
            var pdType = Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography.ProtectedData");
            if (pdType is not null)
            {
                var scopeEnum = Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography.ProtectedData");
                var localMachine = Enum.Parse(scopeEnum!, "LocalMachine");
                var protectMethod = pdType.GetMethod("Protect")!;
                // LocalMachine scope with no extra entropy: any process on this machine that can
                // call DPAPI can unprotect the blob.
                return (byte[])protectMethod.Invoke(null, [plaintext, null, localMachine])!;
            }
        }
        catch { }

        // Reached when the DPAPI type is missing or any reflection step throws, so a Windows key
        // file may be in AES-GCM format instead.
        return EncryptAesGcm(plaintext);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility",
        Justification = "DPAPI entry point guarded; on non-Windows this delegates to DecryptAesGcm instead.")]
    private byte[] DecryptDpapi(byte[] data)
    {
        try
        {
            var pdType = Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography.ProtectedData");
            if (pdType is not null)
            {
                var scopeEnum = Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography.ProtectedData");
                var localMachine = Enum.Parse(scopeEnum!, "LocalMachine");
                var unprotectMethod = pdType.GetMethod("Unprotect")!;
                return (byte[])unprotectMethod.Invoke(null, [data, null, localMachine])!;
            }
        }
        catch { }

        // Handles files written by the AES-GCM fallback. Their first four bytes hold version 1,
        // which is checked before the GCM decrypt.
        if (data.Length > 4 && BitConverter.ToInt32(data, 0) == 1)
            return DecryptAesGcm(data);

        throw new CaOperationException("Failed to decrypt key material. DPAPI unavailable and data is not AES-GCM format.");
    }

    private byte[] EncryptAesGcm(byte[] plaintext)
    {
        var key = GetOrCreateMachineKey();
        // The 12-byte maximum nonce is freshly random for every encryption, so re-saving the same
        // key yields different bytes.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        RandomNumberGenerator.Fill(nonce);

        var cipher = new byte[plaintext.Length];
        // A 16-byte tag authenticates the ciphertext. Altered data makes Decrypt throw instead of
        // returning wrong plaintext.
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];

        using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        aesGcm.Encrypt(nonce, plaintext, cipher, tag);

        // Format: [4 version][12 nonce][16 tag][ciphertext]
        var result = new byte[4 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize + cipher.Length];
        // The version is written in the platform's byte order, and DecryptAesGcm and DecryptDpapi
        // read it back the same way. For example, a 100-byte PEM yields a 132-byte file.
        BitConverter.TryWriteBytes(result.AsSpan(0, 4), 1); // version = 1
        nonce.CopyTo(result, 4);
        tag.CopyTo(result, 4 + AesGcm.NonceByteSizes.MaxSize);
        cipher.CopyTo(result, 4 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize);
        return result;
    }

    private byte[] DecryptAesGcm(byte[] data)
    {
        // 32 is the header size (4 + 12 + 16), so an empty ciphertext still passes this check.
        if (data.Length < 32)
            throw new CaOperationException("Encrypted key data is too short.");

        var version = BitConverter.ToInt32(data, 0);
        if (version != 1)
            throw new CaOperationException($"Unsupported key file version: {version}.");

        var key = GetOrCreateMachineKey();
        // The slices mirror the layout written by EncryptAesGcm. Any change to that layout must
        // change these offsets and the version together.
        var nonce = data[4..(4 + AesGcm.NonceByteSizes.MaxSize)];
        var tag = data[(4 + AesGcm.NonceByteSizes.MaxSize)..(4 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize)];
        var cipher = data[(4 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize)..];
        var plain = new byte[cipher.Length];

        using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        // Throws if the tag does not match, for example when the machine secret was replaced after
        // this file was written.
        aesGcm.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    private byte[] GetOrCreateMachineKey()
    {
        lock (MachineKeyLock)
        {
            // The secret lives beside the key files, so anyone able to read both can decrypt the
            // AES-GCM blobs.
            var keyFile = Path.Combine(_options.KeyDirectoryPath, ".machine-secret");
            if (File.Exists(keyFile))
            {
                var existing = File.ReadAllBytes(keyFile);
                // A secret file of any other length is replaced by a new random key, and blobs
                // encrypted under the old contents then fail to decrypt.
                if (existing.Length == 32)
                    return existing;
            }

            var key = new byte[32];
            RandomNumberGenerator.Fill(key);
            File.WriteAllBytes(keyFile, key);
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Restricts the secret to owner read/write on Unix. A failure here is ignored and
                // the key is still returned.
                try { File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
                catch { }
            }
            return key;
        }
    }

    private static AsymmetricKeyParameter ReadPrivateKey(string pem)
    {
        using var reader = new StringReader(pem);
        var pemReader = new PemReader(reader);
        var obj = pemReader.ReadObject();
        // Traditional RSA or EC PEM parses to a key pair, from which the private half is taken,
        // while PKCS#8 parses to a bare key. Anything else, including empty PEM that yields null,
        // throws.
        return obj switch
        {
            AsymmetricCipherKeyPair pair => pair.Private,
            AsymmetricKeyParameter param => param,
            _ => throw new CaOperationException("Cannot read private key from PEM: unexpected type " + obj?.GetType().Name)
        };
    }

    /// <summary>
    /// RSA public keys come from the CRT key's modulus and public exponent. EC public keys are Q =
    /// G·D on the same domain parameters, normalized to affine form. Any other private key type
    /// throws.
    /// </summary>
    private static AsymmetricKeyParameter DerivePublicKey(AsymmetricKeyParameter privateKey) => privateKey switch
    {
        RsaPrivateCrtKeyParameters rsaPriv => new RsaKeyParameters(
            isPrivate: false, rsaPriv.Modulus, rsaPriv.PublicExponent),
        ECPrivateKeyParameters ecPriv => new ECPublicKeyParameters(
            "ECDSA",
            ecPriv.Parameters.G.Multiply(ecPriv.D).Normalize(),
            ecPriv.Parameters),
        _ => throw new CaOperationException("Unsupported key type: " + privateKey.GetType().Name)
    };

    private static AsymmetricCipherKeyPair GenerateKeyPair(KeyAlgorithm algorithm)
    {
        var rng = new SecureRandom();
        switch (algorithm)
        {
            case KeyAlgorithm.Rsa2048:
            case KeyAlgorithm.Rsa4096:
                // Only Rsa4096 gets 4096 bits. Rsa2048 gets 2048, using the public exponent 65537
                // and a prime certainty of 80.
                var rsaBits = algorithm == KeyAlgorithm.Rsa4096 ? 4096 : 2048;
                var rsaGen = new RsaKeyPairGenerator();
                rsaGen.Init(new RsaKeyGenerationParameters(
                    BigInteger.ValueOf(65537), rng, rsaBits, certainty: 80));
                return rsaGen.GenerateKeyPair();

            case KeyAlgorithm.EcdsaP256:
            case KeyAlgorithm.EcdsaP384:
            // Any algorithm value not listed above falls into the EC branch and gets P-256.
            default:
                var curveName = algorithm == KeyAlgorithm.EcdsaP384 ? "P-384" : "P-256";
                var oid = ECNamedCurveTable.GetOid(curveName)
                    ?? throw new InvalidOperationException("Unknown curve: " + curveName);
                var ecGen = new ECKeyPairGenerator("ECDSA");
                ecGen.Init(new ECKeyGenerationParameters(oid, rng));
                return ecGen.GenerateKeyPair();
        }
    }

    private static string ExportPrivateKeyPem(AsymmetricKeyParameter key)
    {
        using var sw = new StringWriter();
        var pemWriter = new PemWriter(sw);
        pemWriter.WriteObject(key);
        return sw.ToString();
    }

    /// <summary>
    /// EC curves with a field of 256 bits or fewer take SHA-256, and larger ones take SHA-384. Key
    /// types outside this switch are given the RSA algorithm name.
    /// </summary>
    private static string GetSignatureAlgorithm(AsymmetricKeyParameter key) => key switch
    {
        RsaPrivateCrtKeyParameters => "SHA256WithRSA",
        ECPrivateKeyParameters ecKey when ecKey.Parameters.Curve.FieldSize <= 256 => "SHA256WithECDSA",
        ECPrivateKeyParameters => "SHA384WithECDSA",
        _ => "SHA256WithRSA"
    };
}

/// <summary>
/// Bound from configuration under SectionName. The relative default is resolved against the
/// process's current working directory.
/// </summary>
public sealed class KeyStorageOptions
{
    public const string SectionName = "TeldaBex:KeyStorage";

    /// <summary>
    /// Path to the directory where private key blobs are stored on disk. Defaults to "./keys".
    /// </summary>
    public string KeyDirectoryPath { get; set; } = "./keys";
}
