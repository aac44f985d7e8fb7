/*
 * Installs a CA certificate from PEM into the Windows LocalMachine Root or intermediate store, and
 * removes it again by thumbprint. On non-Windows hosts, Install and Remove both return false
 * before touching any store. Otherwise they parse the PEM through Read, which yields null for
 * blank or unparseable input. The store work runs in AddToStore and RemoveFromStore, each of which
 * opens its own store read-write for a single call. Failures are logged as warnings and reported
 * through the bool result, never thrown.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// <see cref="ICaTrustStore"/> backed by the Windows <c>LocalMachine</c> certificate store — the
/// machine-wide store that any process running as LocalSystem (the TeldaBex service, and scripts it
/// runs) resolves against when building chains.
/// </summary>
public sealed class WindowsCaTrustStore(ILogger<WindowsCaTrustStore> logger) : ICaTrustStore
{
    public bool Install(string certificatePem, bool isRoot)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger.LogDebug("Not Windows — skipping CA trust-store install.");
            return false;
        }

        // Read has already logged any parse failure, so null returns false without a second
        // warning; blank PEM returns false silently.
        X509Certificate2? cert = Read(certificatePem);
        if (cert == null)
        {
            return false;
        }

        // Root CAs belong in LocalMachine\Root; subordinates in LocalMachine\CA ("Intermediate
        // Certification Authorities"). Installing a subordinate into Root would install it as a
        // trust anchor — wrong, and a genuine security mismatch when the CA is not actually a root.
        StoreName storeName = isRoot ? StoreName.Root : StoreName.CertificateAuthority;
        string subject = cert.Subject;
        try
        {
            using (cert)
            {
                // Log only when something actually changed so the re-push path stays quiet.
                if (AddToStore(cert, storeName))
                {
                    logger.LogInformation("Installed CA '{Subject}' ({Thumbprint}) into LocalMachine\\{Store}.",
                        cert.Subject, cert.Thumbprint, storeName);
                }
                // Also returns true when the certificate was already present, because AddToStore
                // returns false only to mean "nothing changed".
                return true;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Could not install CA '{Subject}' into LocalMachine\\{Store}. " +
                "The CA is unaffected; scripts run from this server may not chain to certificates it issues.",
                subject, storeName);
            // Store errors, such as lacking rights to open LocalMachine read-write, land here;
            // they are logged, not rethrown.
            return false;
        }
    }

    public bool Remove(string certificatePem)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // The CA may sit in either LocalMachine\Root or \CA, so removal looks in both.
        X509Certificate2? cert = Read(certificatePem);
        if (cert == null)
        {
            return false;
        }

        // removed is accumulated with |= across both stores, so a CA found in only one of them
        // still yields true.
        bool removed = false;
        using (cert)
        {
            foreach (StoreName storeName in new[] { StoreName.Root, StoreName.CertificateAuthority })
            {
                // Each store gets its own try, so a failure on Root still lets the CA store be
                // checked.
                try
                {
                    removed |= RemoveFromStore(cert.Thumbprint, storeName);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex,
                        "Could not remove CA {Thumbprint} from LocalMachine\\{Store}; it may still be " +
                        "trusted by this host. Remove it manually with certlm.msc.",
                        cert.Thumbprint, storeName);
                }
            }

            if (removed)
            {
                logger.LogInformation("Removed CA '{Subject}' ({Thumbprint}) from the machine certificate stores.",
                    cert.Subject, cert.Thumbprint);
            }
        }

        return removed;
    }

    // Every call site checks OperatingSystem.IsWindows() first — the attribute tells the analyzer that.
    [SupportedOSPlatform("windows")]
    private static bool AddToStore(X509Certificate2 cert, StoreName storeName)
    {
        using X509Store store = new(storeName, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);

        // validOnly false also matches expired or untrusted copies, so any copy with this
        // thumbprint counts as installed and the certificate is never added twice.
        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, validOnly: false).Count > 0)
        {
            return false;
        }

        store.Add(cert);
        return true;
    }

    [SupportedOSPlatform("windows")]
    private static bool RemoveFromStore(string thumbprint, StoreName storeName)
    {
        using X509Store store = new(storeName, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);

        X509Certificate2Collection existing = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        if (existing.Count == 0)
        {
            return false;
        }

        // RemoveRange drops every match, including duplicates that share the thumbprint.
        store.RemoveRange(existing);
        return true;
    }

    private X509Certificate2? Read(string certificatePem)
    {
        if (string.IsNullOrWhiteSpace(certificatePem))
        {
            return null;
        }

        try
        {
            return X509Certificate2.CreateFromPem(certificatePem.AsSpan());
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "CA certificate PEM could not be parsed for the machine trust store.");
            return null;
        }
    }
}
