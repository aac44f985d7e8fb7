/*
 * Finds the self-signed root above a certificate by building its chain, with the CA's chain PEM as
 * extra candidates and the local system store as the only trust source. BuildChainPlusRootPem then
 * appends that root's PEM to the chain PEM. TryResolveRoot turns every failure into null, and
 * BuildChainPlusRootPem disposes the returned copy once it has exported it.
 */
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Recovers the self-signed trust root of a certificate's chain from the local trust store, so
/// it can be shipped alongside the CA's chain PEM when a deployment target needs the complete
/// chain.
/// </summary>
public static class ChainRootResolver
{
    /// <summary>
    /// Best-effort: builds the cert's chain against the local trust store plus the chain PEM.
    /// Returns a copy of the self-signed root, or null if the chain's last element is not
    /// self-signed or the chain can't be built at all. Never throws — the caller decides what a
    /// null means.
    /// </summary>
    public static X509Certificate2? TryResolveRoot(CertMaterial material)
    {
        // A wrong PFX password, a malformed chain PEM or any chain error all end in the catch
        // below and give null.
        var extra = new X509Certificate2Collection();
        try
        {
            // Ephemeral: this method only reads.
            using var cert = X509CertificateLoader.LoadPkcs12(
                material.PfxBytes, material.PfxPassword, X509KeyStorageFlags.EphemeralKeySet);

            using var chain = new X509Chain();

            // Revocation checking would add a network round-trip, and a revocation failure must not
            // drop a root that is otherwise resolvable.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // A missing intermediate or root is what is being discovered here, not an error.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

            // Local system trust store only; no certificate downloads.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.System;
            // With downloads off, a root that is in neither the local store nor the chain PEM
            // cannot be found, so the last element is an intermediate and the method returns null.
            chain.ChainPolicy.DisableCertificateDownloads = true;

            // The chain PEM is offered as extra candidates for the chain build.
            if (!string.IsNullOrWhiteSpace(material.ChainPem))
            {
                extra.ImportFromPem(material.ChainPem.AsSpan());
                chain.ChainPolicy.ExtraStore.AddRange(extra);
            }

            // The Build result is ignored on purpose: with unknown authorities allowed, the
            // elements it reached are inspected either way.
            chain.Build(cert);

            if (chain.ChainElements.Count == 0) return null;
            // The last element is the furthest the build reached toward a root.
            var root = chain.ChainElements[^1].Certificate;

            // Only a self-signed last element counts as a root.
            return root.SubjectName.RawData.SequenceEqual(root.IssuerName.RawData)
                ? X509CertificateLoader.LoadCertificate(root.Export(X509ContentType.Cert))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            foreach (var c in extra) c.Dispose();
        }
    }

    /// <summary>
    /// The CA's chain PEM plus, when found and not already in the chain PEM, the self-signed root
    /// that <see cref="TryResolveRoot"/> recovers, joined by newlines.
    /// </summary>
    public static string BuildChainPlusRootPem(CertMaterial material)
    {
        var parts = new List<string>();
        // The chain PEM is trimmed so the newline join puts no blank line between it and the root.
        if (!string.IsNullOrWhiteSpace(material.ChainPem))
            parts.Add(material.ChainPem.Trim());

        using var resolved = TryResolveRoot(material);
        if (resolved != null && !ChainPemContains(material.ChainPem, resolved))
            parts.Add(resolved.ExportCertificatePem());

        // With neither a chain PEM nor a root this returns an empty string; with only a root it
        // returns just the root's PEM.
        return string.Join("\n", parts);
    }

    private static bool ChainPemContains(string? chainPem, X509Certificate2 cert)
    {
        if (string.IsNullOrWhiteSpace(chainPem)) return false;
        var certs = new X509Certificate2Collection();
        certs.ImportFromPem(chainPem.AsSpan());
        var found = false;
        foreach (var c in certs)
        {
            found |= c.RawData.SequenceEqual(cert.RawData);
            c.Dispose();
        }
        return found;
    }
}
