/*
 * Creates, checks and inspects PFX (PKCS#12) containers for the web console's HTTPS endpoint.
 * CreateSelfSignedPfx makes a new RSA key and a self-signed server certificate. NormalizePfx and
 * ReadLeafInfo load uploaded bytes into an in-memory collection, pick the first certificate that
 * has a private key, and dispose every loaded certificate before returning. ExportStoreCertToPfx
 * pulls an installed certificate from the Windows machine store by thumbprint, and LeafCoversHost
 * checks a certificate against a hostname. Thumbprints are always matched and returned with spaces
 * removed and in upper case.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Produces a bootstrap certificate (the setup page must serve HTTPS before any certificate
/// can be imported) and normalises uploaded PFX containers.
/// </summary>
public static class TlsCertificateManager
{
    private const int SelfSignedValidityYears = 2;
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";   // id-kp-serverAuth

    public static byte[] CreateSelfSignedPfx(string fqdn)
    {
        var host = ServerUrlBuilder.NormalizeFqdn(fqdn);
        // The normalised host becomes the CN, and the machine name is used when the host is blank,
        // so the subject is never empty.
        var subject = string.IsNullOrEmpty(host) ? Environment.MachineName : host;

        var san = new SubjectAlternativeNameBuilder();
        if (!string.IsNullOrEmpty(host)) san.AddDnsName(host);
        // The machine name is added only when it differs from the host, ignoring case, which
        // avoids a duplicate entry; a blank host always differs, so the SAN then holds the machine
        // name, localhost and the IPv4 loopback.
        if (!string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            san.AddDnsName(Environment.MachineName);
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            $"CN={subject}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Marks the certificate as not a CA, with no path length, and flags the extension as
        // critical.
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new(ServerAuthOid) }, false));
        request.CertificateExtensions.Add(san.Build(false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // Starting one day in the past means a client whose clock runs up to a day behind still
        // sees the certificate as valid, so it expires one year and 364 days from now.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = notBefore.AddYears(SelfSignedValidityYears);
        using var cert = request.CreateSelfSigned(notBefore, notAfter);
        // Exported with no password; the private key is included because the certificate was
        // created from the RSA key.
        return cert.Export(X509ContentType.Pfx);
    }

    /// <summary>
    /// Checks that an uploaded PFX can be read and holds a certificate with a private key, then
    /// re-exports it as a PFX. Throws <see cref="InvalidOperationException"/> when either check fails.
    /// </summary>
    public static byte[] NormalizePfx(byte[] pfxBytes, string? password)
    {
        X509Certificate2Collection collection;
        try
        {
            // Exportable is needed for the re-export below, and EphemeralKeySet keeps the keys in
            // memory instead of persisting them.
            collection = X509CertificateLoader.LoadPkcs12Collection(
                pfxBytes, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(
                "Could not read the PFX. The password may be incorrect or the file is not a valid PKCS#12 archive.", ex);
        }

        try
        {
            // Only the presence of some private key is checked; the whole collection, including
            // chain certificates without keys, is re-exported.
            if (collection.OfType<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey) is null)
                throw new InvalidOperationException("The uploaded PFX does not contain a certificate with a private key.");
            return collection.Export(X509ContentType.Pfx)!;
        }
        finally
        {
            // Every loaded certificate is disposed whether the check passes or throws, because the
            // collection does not dispose its members.
            foreach (var cert in collection.OfType<X509Certificate2>()) cert.Dispose();
        }
    }

    /// <summary>
    /// Re-exports a certificate from the local machine's personal store as a PFX. Returns null
    /// when the certificate or a usable private key cannot be found.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static byte[]? ExportStoreCertToPfx(string? thumbprint)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(thumbprint)) return null;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // The normalised thumbprint lets a value pasted as "ab 12" match "AB12"; validOnly
            // false also finds expired or untrusted certificates.
            var matches = store.Certificates.Find(X509FindType.FindByThumbprint, Normalize(thumbprint), false);
            if (matches.Count == 0) return null;

            using var cert = matches[0];
            // A key that cannot be exported makes Export throw, and the catch turns that into null
            // as well.
            if (!cert.HasPrivateKey) return null;
            return cert.Export(X509ContentType.Pfx);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Reads the terminating (leaf) certificate's vitals. Null when the PFX is unreadable.</summary>
    public static TlsLeafInfo? ReadLeafInfo(byte[] pfxBytes, string? password = null)
    {
        try
        {
            var collection = X509CertificateLoader.LoadPkcs12Collection(
                pfxBytes, password, X509KeyStorageFlags.EphemeralKeySet);
            try
            {
                // The first certificate with a private key is taken as the leaf; a bundle with no
                // keys falls back to its first certificate.
                var leaf = collection.OfType<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey)
                         ?? collection.OfType<X509Certificate2>().FirstOrDefault();
                if (leaf is null) return null;

                // IsSelfSigned comes only from the subject and issuer text being equal, ignoring
                // case; the signature is not checked.
                return new TlsLeafInfo(
                    leaf.Subject, leaf.Issuer,
                    leaf.NotBefore.ToUniversalTime(), leaf.NotAfter.ToUniversalTime(),
                    leaf.Subject.Equals(leaf.Issuer, StringComparison.OrdinalIgnoreCase), Normalize(leaf.Thumbprint));
            }
            finally
            {
                foreach (var cert in collection.OfType<X509Certificate2>()) cert.Dispose();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the leaf certificate is valid for <paramref name="fqdn"/>.
    /// Passes when the FQDN is a SAN dNSName, or (with no SANs at all) the subject common name.
    /// A blank host never constrains.
    /// </summary>
    public static bool LeafCoversHost(X509Certificate2 leaf, string? fqdn)
    {
        var host = ServerUrlBuilder.NormalizeFqdn(fqdn);
        if (string.IsNullOrEmpty(host)) return true;

        var sawSan = false;
        foreach (var extension in leaf.Extensions)
        {
            if (extension is not X509SubjectAlternativeNameExtension san) continue;
            sawSan = true;
            foreach (var name in san.EnumerateDnsNames())
            {
                if (string.Equals(name, host, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        // Any SAN extension, even one with no DNS names, turns off the fallback to the common
        // name.
        if (sawSan) return false;

        // Compares the subject's simple name, normally its CN, with the host.
        return string.Equals(leaf.GetNameInfo(X509NameType.SimpleName, false), host, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string? thumbprint) =>
        (thumbprint ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
}
