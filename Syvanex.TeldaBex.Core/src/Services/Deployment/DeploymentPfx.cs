/*
 * Rebuilds a stored PKCS#12 bundle into a new one protected by a freshly generated password,
 * adding the stored PEM chain's other certificates after the leaf. The password comes back through
 * the out parameter and differs on every call.
 */
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>Shared PFX build for appliance targets — a fresh random password per build.</summary>
internal static class DeploymentPfx
{
    public static byte[] BuildPasswordProtected(CertMaterial material, out string password,
        string requirementMessage)
    {
        // Missing or empty PFX bytes throw with the caller-supplied message, because the bundle
        // cannot be built from the chain alone.
        if (material.PfxBytes is null || material.PfxBytes.Length == 0)
        {
            throw new InvalidOperationException(requirementMessage);
        }

        // Exportable lets the private key be written into the new bundle; the loaded certificate
        // is disposed only when the method returns, after the export.
        using var cert = X509CertificateLoader.LoadPkcs12(
            material.PfxBytes,
            material.PfxPassword,
            X509KeyStorageFlags.Exportable);

        var collection = new X509Certificate2Collection { cert };
        var chain = new X509Certificate2Collection();
        if (!string.IsNullOrWhiteSpace(material.ChainPem))
        {
            try
            {
                chain.ImportFromPem(material.ChainPem.AsSpan());
                foreach (var ca in chain)
                {
                    // Skips any chain entry whose thumbprint matches the leaf, so the leaf is not
                    // stored twice.
                    if (!ca.Thumbprint.Equals(cert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        collection.Add(ca);
                    }
                }
            }
            catch
            {
                // A malformed stored chain still yields a valid target-only PFX.
            }
        }

        // The "N" format gives 32 hex digits with no dashes.
        password = Guid.NewGuid().ToString("N");
        try
        {
            return collection.Export(X509ContentType.Pfx, password)!;
        }
        finally
        {
            foreach (var ca in chain)
            {
                ca.Dispose();
            }
        }
    }
}
