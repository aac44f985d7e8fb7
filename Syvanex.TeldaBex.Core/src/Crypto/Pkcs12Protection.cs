using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Crypto;

/// <summary>
/// PKCS#12 (PFX) protection for an issued identity. The exported bundle contains the private key,
/// so its protection at rest is only as strong as the password it is encrypted under.
/// </summary>
public static class Pkcs12Protection
{
    /// <summary>
    /// The encryption parameters applied to every exported bundle:
    /// <see cref="PbeEncryptionAlgorithm.TripleDes3KeyPkcs12"/>, <see cref="HashAlgorithmName.SHA1"/>
    /// and <see cref="Iterations"/> iterations.
    /// </summary>
    private static readonly PbeParameters Parameters = new(
        PbeEncryptionAlgorithm.TripleDes3KeyPkcs12,
        HashAlgorithmName.SHA1,
        Iterations);

    public const int Iterations = 100000;

    /// <summary>
    /// Serializes a certificate collection with certificate and key encrypted under
    /// <paramref name="password"/>. The keys in <paramref name="certificates"/> must be exportable.
    /// </summary>
    public static byte[] Export(X509Certificate2Collection certificates, string password)
    {
        ArgumentNullException.ThrowIfNull(certificates);

        // An empty password would leave the private key unprotected, so it is refused.
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException(
                "A password is required to protect an exported PFX.", nameof(password));

        return certificates.ExportPkcs12(Parameters, password);
    }

    /// <summary>
    /// Re-encrypts an existing PFX under <paramref name="newPassword"/>. A null
    /// <paramref name="currentPassword"/> is treated as an empty password.
    /// </summary>
    public static byte[] Reprotect(byte[] pfx, string? currentPassword, string newPassword)
    {
        ArgumentNullException.ThrowIfNull(pfx);

        // A malformed bundle, wrong password or corrupt blob throws from the loader as-is.
        var loaded = X509CertificateLoader.LoadPkcs12Collection(
            pfx, currentPassword ?? string.Empty, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);

        try
        {
            return Export(loaded, newPassword);
        }
        finally
        {
            foreach (var cert in loaded)
                cert.Dispose();
        }
    }
}
