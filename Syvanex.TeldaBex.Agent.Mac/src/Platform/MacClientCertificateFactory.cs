/*
 * Builds a certificate with a private key from PEM text by combining the two, exporting them as
 * PKCS#12 and loading that export back, so the returned certificate carries a key loaded from
 * PKCS#12 rather than the PEM-created one.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Platform;

/// <summary>
/// Turns a PEM cert+key into a Keychain-backed identity by exporting it as a PKCS#12 blob and
/// importing that blob again.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacClientCertificateFactory : IClientCertificateFactory
{
    public X509Certificate2 Materialize(string certificatePem, string privateKeyPem)
    {
        // The intermediate certificate is disposed when the method returns; only the reloaded copy
        // reaches the caller.
        using var tempPem = X509Certificate2.CreateFromPem(certificatePem.AsSpan(), privateKeyPem.AsSpan());
        var pfxBytes = tempPem.Export(X509ContentType.Pfx);

        // The export has no password, so it is loaded with a null password and default key
        // storage.
        return X509CertificateLoader.LoadPkcs12(pfxBytes, password: null,
            keyStorageFlags: X509KeyStorageFlags.DefaultKeySet);
    }
}
