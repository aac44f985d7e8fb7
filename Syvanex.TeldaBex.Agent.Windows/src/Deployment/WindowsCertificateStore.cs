/*
 * Adds, looks up and removes certificates in the local machine stores by thumbprint. Each method
 * opens and disposes its own X509Store, so the class holds no state and calls may come in any
 * order. Searches pass validOnly false, so expired or untrusted certificates still match.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;

namespace Syvanex.TeldaBex.Agent.Windows.Deployment;

/// <summary>
/// Windows implementation of <see cref="ICertificateStore"/> using the <c>Cert:\LocalMachine\My</c> store.
/// Silent import/lookup/remove; private key exportability honoured per call.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCertificateStore : ICertificateStore
{
    /// <inheritdoc />
    public bool Contains(string thumbprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);
        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        // Read-only is enough here, since the store is only searched.
        store.Open(OpenFlags.ReadOnly);
        var match = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        return match.Count > 0;
    }

    /// <inheritdoc />
    public void Install(byte[] pfxBytes, string password, bool exportable)
    {
        ArgumentNullException.ThrowIfNull(pfxBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        // MachineKeySet puts the key in the machine store, not the caller's profile; without
        // PersistKeySet the key would be deleted once the loaded certificate is disposed.
        X509KeyStorageFlags flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet;
        if (exportable)
        {
            flags |= X509KeyStorageFlags.Exportable;
        }

        using var cert = X509CertificateLoader.LoadPkcs12(pfxBytes, password, flags);
        // Set before Add so that the stored copy carries the friendly name.
        cert.FriendlyName = CertificateDisplayName.For(cert);

        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
    }

    /// <inheritdoc />
    public void Uninstall(string thumbprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);

        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        // When nothing matches, nothing happens, so removing an absent thumbprint does not throw.
        if (matches.Count > 0)
        {
            store.RemoveRange(matches);
        }
    }

    /// <inheritdoc />
    public bool InstallCaCertificate(X509Certificate2 caCert, bool asRoot)
    {
        ArgumentNullException.ThrowIfNull(caCert);

        // True selects Trusted Root; false selects the Intermediate Certification Authorities
        // store.
        StoreName storeName = asRoot ? StoreName.Root : StoreName.CertificateAuthority;
        using X509Store store = new(storeName, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);

        var existing = store.Certificates.Find(X509FindType.FindByThumbprint, caCert.Thumbprint, false);
        // Returns false and leaves the store unchanged when the thumbprint is already there, so
        // callers can tell a new trust entry from an existing one.
        if (existing.Count > 0)
        {
            return false;
        }

        store.Add(caCert);
        return true;
    }
}
