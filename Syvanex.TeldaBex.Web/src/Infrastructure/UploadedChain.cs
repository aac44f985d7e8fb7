/*
 * Rebuilds a certificate chain from PEM pieces. Parsed pieces are deduplicated by thumbprint into
 * a pool, the chain is walked upward from the leaf by matching each issuer name to a subject in
 * the pool, and leftover CA certificates are appended. The output holds trimmed PEM text, not
 * re-encoded certificates.
 */
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Orders an uploaded chain leaf-first by matching issuer DN to subject DN and appends unlinked
/// CA certificates at the end.
/// </summary>
public static class UploadedChain
{
    private const int MaxDepth = 10;

    /// <summary>
    /// Orders <paramref name="uploadedPems"/> leaf-first. Pieces that can neither be linked nor
    /// identified as CAs are dropped. Always returns at least the leaf.
    /// </summary>
    public static List<string> Order(string leafPem, IEnumerable<string> uploadedPems)
    {
        using var leaf = TryParse(leafPem);
        // A leaf that cannot be parsed is returned as it came, untrimmed and with no chain.
        if (leaf is null) return [leafPem];

        var pool = new List<(string Pem, X509Certificate2 Cert)>();
        // Seeding the set with the leaf's thumbprint drops uploaded copies of the leaf and
        // repeated pieces.
        var seenThumbprints = new HashSet<string> { leaf.Thumbprint };
        foreach (var pem in uploadedPems)
        {
            var cert = TryParse(pem);
            if (cert is null || !seenThumbprints.Add(cert.Thumbprint)) { cert?.Dispose(); continue; }
            pool.Add((pem.Trim(), cert));
        }

        var ordered = new List<string> { leafPem.Trim() };
        var linked = new HashSet<string>();
        var current = leaf;
        // The walk adds at most ten issuers; the linked set stops a cross-signed loop from reusing
        // a certificate.
        for (var depth = 0; depth < MaxDepth; depth++)
        {
            // Names are compared as raw DER bytes, so the same name encoded differently does not
            // match.
            if (current.SubjectName.RawData.SequenceEqual(current.IssuerName.RawData)) break;   // self-signed root

            var issuer = pool.FirstOrDefault(p =>
                !linked.Contains(p.Cert.Thumbprint) && p.Cert.SubjectName.RawData.SequenceEqual(current.IssuerName.RawData));
            if (issuer.Cert is null) break;

            ordered.Add(issuer.Pem);
            linked.Add(issuer.Cert.Thumbprint);
            current = issuer.Cert;
        }

        // Pieces that could not be linked but are clearly CAs go on the end; anything else is dropped.
        foreach (var piece in pool)
        {
            if (!linked.Contains(piece.Cert.Thumbprint) && IsCa(piece.Cert)) ordered.Add(piece.Pem);
            piece.Cert.Dispose();
        }

        return ordered;
    }

    private static bool IsCa(X509Certificate2 cert) =>
        cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault()?.CertificateAuthority == true;

    private static X509Certificate2? TryParse(string pem)
    {
        try { return X509Certificate2.CreateFromPem(pem.AsSpan()); }
        catch { return null; }
    }
}
