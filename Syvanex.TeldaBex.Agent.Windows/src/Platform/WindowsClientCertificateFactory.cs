/*
 * Builds the mTLS client certificate from PEM text through a PKCS#12 round trip, loading the key
 * into the machine key set so that SChannel (which cannot use an ephemeral key) can sign with it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Windows.Platform;

/// <summary>Turns a PEM cert+key into a machine-key-set identity usable by SChannel.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsClientCertificateFactory : IClientCertificateFactory
{
    public X509Certificate2 Materialize(string certificatePem, string privateKeyPem)
    {
        using var tempPem = X509Certificate2.CreateFromPem(certificatePem.AsSpan(), privateKeyPem.AsSpan());
        return X509CertificateLoader.LoadPkcs12(tempPem.Export(X509ContentType.Pfx), password: null,
            keyStorageFlags: X509KeyStorageFlags.MachineKeySet);
    }
}
