/*
 * Static helpers for a deployer that keep no state between calls. They build a password-protected
 * PFX from the certificate material, derive an identifier from the config template, alias, common
 * name and expiry, and plan how that identifier replaces or joins the certificates already on a
 * virtual service. Family strips a trailing eight-digit suffix so that PlanBinding can recognise
 * earlier copies of the same certificate. IntermediatesOf splits the stored chain PEM into named
 * non-root certificates. VerificationSni and the probe wrapper let a caller check which
 * certificate the host then serves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Kemp;

public static class KempDeploymentHelpers
{
    /// <summary>
    /// Password-protected PFX for a Kemp import. This deployer will not import a certificate
    /// without its private key.
    /// </summary>
    public static byte[] BuildDeploymentPfx(CertMaterial material, out string password) =>
        DeploymentPfx.BuildPasswordProtected(
            material,
            out password,
            "No PFX available - Kemp deployment requires the private key, which is only held for ACME/public certificates.");

    /// <summary>
    /// All naming rules live in CertificateIdentifierTemplate; this call only supplies this
    /// config's template and alias, the certificate's common name and expiry, a 32-character
    /// sanitise limit and the fallback cert.
    /// </summary>
    public static string GenerateIdentifier(KempLoadMasterDeploymentConfig cfg, CertMaterial material) =>
        CertificateIdentifierTemplate.Generate(cfg.IdentifierTemplate, cfg.IdentifierAlias, material.CommonName, material.NotAfter, maxLength: 32, fallback: "cert");

    public static string NormalizeSan(string san) => CertificateIdentifierTemplate.NormalizeSan(san);

    public static string Sanitize(string s) => CertificateIdentifierTemplate.Sanitize(s);

    /// <summary>The name a wildcard CN is checked against: a client connects to a host, never to *.x, so strip the * label and verify a host this certificate actually covers.</summary>
    public static string VerificationSni(string commonName) =>
        string.IsNullOrWhiteSpace(commonName) ? "" : commonName.StartsWith("*.") ? "teldabex-verify." + commonName[2..] : commonName;

    /// <summary>Identifier with the trailing -YYYYMMDD removed, so renewals of one certificate group together.</summary>
    public static string Family(string id) => System.Text.RegularExpressions.Regex.Replace((id ?? "").Trim(), "-\\d{8}$", "").ToLowerInvariant();

    /// <summary>
    /// What a deploy should put on the virtual service, which carries a list of certificates:
    ///   - Copies from the same certificate family are replaced in place by the new identifier.
    ///   - An identifier already bound leaves the list as it is.
    ///   - An empty list gets the new identifier.
    ///   - A single unrelated certificate is replaced by the new one.
    ///   - Several unrelated certificates keep their place and the new one is added beside them,
    ///     with a note naming what is on the service.
    /// </summary>
    public sealed record BindingPlan(IReadOnlyList<string> NewList, IReadOnlyList<string> Replaced, string? Note);

    /// <summary>
    /// The cases are checked in order, and the family check comes first, so a renewal is still
    /// handled when the new identifier is already bound. Example: current [site-00000001, api] with
    /// deployed site-00000002 gives NewList [site-00000002, api] and Replaced [site-00000001].
    /// </summary>
    public static BindingPlan PlanBinding(IReadOnlyList<string> current, string deployedId)
    {
        // Blank entries are dropped first, so they never appear in the returned list and never
        // count toward the empty, single or several cases.
        var live = current.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();

        // A renewal: previous copies from this certificate's family are replaced by the new
        // identifier rather than a new copy piling up beside them.
        var fam = Family(deployedId);
        // Family lowercases both sides, so family matching ignores case. The exact deployed
        // identifier is excluded, so it is never reported as replaced.
        var sameFamily = live.Where(c => !c.Equals(deployedId, StringComparison.OrdinalIgnoreCase) && Family(c) == fam).ToList();
        if (sameFamily.Count > 0)
        {
            var newList = new List<string>();
            // bound starts true when the deployed identifier is already present, so no second copy
            // is inserted; otherwise it takes the slot of the first family member.
            var bound = live.Any(c => c.Equals(deployedId, StringComparison.OrdinalIgnoreCase));
            foreach (var c in live)
            {
                // Every family member is removed and only the first may become the new identifier,
                // so the other certificates keep their original order.
                if (sameFamily.Contains(c)) { if (!bound) { newList.Add(deployedId); bound = true; } }
                else newList.Add(c);
            }
            // No note is needed here, because every removed entry is a recognised earlier copy.
            return new BindingPlan(newList, sameFamily, null);
        }

        // Already bound - nothing to do.
        if (live.Any(c => c.Equals(deployedId, StringComparison.OrdinalIgnoreCase)))
            return new BindingPlan(live, Array.Empty<string>(), null);

        // Empty virtual service.
        if (live.Count == 0)
            return new BindingPlan(new[] { deployedId }, Array.Empty<string>(), null);

        // A virtual service bound to one certificate follows the new one; the old one is reported
        // as replaced.
        if (live.Count == 1)
            return new BindingPlan(new[] { deployedId }, live, null);

        // Bound to several unrelated certificates with none from this family: the new one is added
        // beside them, and the note tells the operator what is on the service.
        return new BindingPlan(
            new List<string>(live) { deployedId },
            Array.Empty<string>(),
            $"holds {live.Count} certificates ({string.Join(", ", live)}) and none is a previous copy of this one, so the new certificate was added beside them and none was replaced");
    }

    /// <summary>
    /// The intermediates from a chain: a certificate whose subject and issuer are the same is a
    /// root and is skipped. Each name is the sanitised simple name, cut to 22 characters, with the
    /// first 8 hex characters of the certificate's thumbprint appended, so distinct intermediates
    /// never share a name.
    /// </summary>
    public static IReadOnlyList<(string Name, string Pem)> IntermediatesOf(CertMaterial material)
    {
        var result = new List<(string Name, string Pem)>();
        // A missing chain gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(material.ChainPem)) return result;

        var all = new X509Certificate2Collection();
        // Any PEM parse failure discards the whole chain, including certificates that parsed
        // before the error.
        try { all.ImportFromPem(material.ChainPem.AsSpan()); }
        catch { return result; }

        foreach (X509Certificate2 cert in all)
        {
            // Each certificate is disposed once its name and PEM are taken, because the collection
            // does not dispose them.
            using (cert)
            {
                // Raw DER names are compared byte for byte, so only self-issued certificates are
                // skipped; a cross-signed root whose issuer differs is kept as an intermediate.
                if (cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData)) continue;
                var simple = cert.GetNameInfo(X509NameType.SimpleName, false);
                var tag = Sanitize(string.IsNullOrWhiteSpace(simple) ? "intermediate" : simple);
                if (tag.Length > 22) tag = tag[..22];
                // GetCertHash returns the SHA-1 hash. A 30-character tag is cut to 22, then a dash
                // and 8 hex characters are appended, so a name is at most 31 characters.
                var hash = Convert.ToHexString(cert.GetCertHash())[..8].ToLowerInvariant();
                result.Add((tag + "-" + hash, cert.ExportCertificatePem()));
            }
        }
        return result;
    }

    /// <summary>
    /// The thumbprint of the certificate a host actually serves, as seen by a TLS probe.
    /// Delegates to <see cref="DeploymentTlsProbe"/>.
    /// </summary>
    public static Task<string> GetServedThumbprintAsync(string host, int port, string sniHost, CancellationToken ct = default)
        => DeploymentTlsProbe.GetServedThumbprintAsync(host, port, sniHost, ct);
}

public sealed record KempDiscoveredVs(
    string Address,
    int Port,
    string Protocol,
    string NickName,
    bool SslEnabled,
    string CertFile,
    string Status,
    bool IsSubVs);

public sealed record KempDiscoveryResult(
    string Version,
    string Serial,
    string Hostname,
    string PinnedThumbprintSha256,
    IReadOnlyList<KempDiscoveredVs> VirtualServices,
    IReadOnlyList<string> CertificateIds);
