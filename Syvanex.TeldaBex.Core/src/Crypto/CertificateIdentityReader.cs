/*
 * Pulls identity data out of a PEM certificate using BouncyCastle: every UPN carried as a SAN
 * otherName of the msUPN type, plus one SID. The SID can come from a SAN URI beginning
 * "tag:microsoft.com," or from the NTDS security extension, and the extension's value wins when
 * both exist. Read never throws. Blank input, an unparsable certificate, or any exception during
 * extraction all yield an identity with no UPNs and a null SID.
 */
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

using BcX509Extensions = Org.BouncyCastle.X509.Extension.X509ExtensionUtilities;

namespace Syvanex.TeldaBex.Core.Crypto;

public static class CertificateIdentityReader
{
    public sealed record Identity(
        IReadOnlyList<string> Upns,
        string? Sid);

    // OID 1.3.6.1.4.1.311.20.2.3 – msUPN (SAN otherName)
    private const string OidMicrosoftUpn = "1.3.6.1.4.1.311.20.2.3";

    // OID 1.3.6.1.4.1.311.25.2 – NTDS Security Extension (szOID_NTDS_CA_SECURITY_EXT)
    private const string OidNtdsSecurityExt = "1.3.6.1.4.1.311.25.2";

    /// <summary>
    /// Requires "S-1-" followed by at least two dash-separated number groups. "S-1-5-21-10-20-500"
    /// matches whole, while "S-1-5" alone does not match.
    /// </summary>
    private static readonly Regex SidPattern = new Regex(@"S-1-\d+(?:-\d+)+", RegexOptions.Compiled);

    public static Identity Read(string certificatePem)
    {
        // Checked before parsing so that null, empty and whitespace input return the empty
        // identity without touching the parser.
        if (string.IsNullOrWhiteSpace(certificatePem))
            return new Identity(Array.Empty<string>(), null);

        try
        {
            var parser = new X509CertificateParser();
            // The PEM text is turned into ASCII bytes for the BouncyCastle parser. A null result
            // means no certificate was found in the input.
            var cert = parser.ReadCertificate(System.Text.Encoding.ASCII.GetBytes(certificatePem));
            if (cert is null)
                return new Identity(Array.Empty<string>(), null);

            var upns = new List<string>();
            string? sid = null;

            // Parse the SubjectAlternativeName extension (OID 2.5.29.17)
            var sanOctets = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);
            if (sanOctets is not null)
            {
                var sanValue = BcX509Extensions.FromExtensionValue(sanOctets);
                var generalNames = GeneralNames.GetInstance(sanValue);

                // Names are handled in SAN order. UPNs accumulate, but each matching URI
                // overwrites sid, so the last matching URI supplies the SAN SID.
                foreach (var gn in generalNames.GetNames())
                {
                    if (gn.TagNo == GeneralName.OtherName)
                    {
                        // OtherName: SEQUENCE { type-id OID, [0] EXPLICIT value }
                        var seq = (Asn1Sequence)gn.Name;
                        // Only the type id decides whether this otherName is read. otherNames of
                        // any other type are skipped silently.
                        var typeId = (DerObjectIdentifier)seq[0];

                        if (typeId.Id == OidMicrosoftUpn)
                        {
                            // Value is [0] EXPLICIT UTF8String (or PrintableString / IA5String)
                            var taggedVal = (Asn1TaggedObject)seq[1];
                            // If the explicit value is not an ASN.1 string type, this cast throws.
                            // The catch below then discards every UPN and SID already collected,
                            // not just this entry.
                            var str = (IAsn1String)taggedVal.GetExplicitBaseObject();
                            upns.Add(str.GetString());
                        }
                    }
                    else if (gn.TagNo == GeneralName.UniformResourceIdentifier)
                    {
                        // AD SID often appears as URI.
                        // Example: tag:microsoft.com,2022-09-14:sid:S-1-...
                        var uri = ((IAsn1String)gn.Name).GetString();
                        // URIs without this prefix are ignored even if they contain SID-like text.
                        // The comparison ignores case.
                        if (uri.StartsWith("tag:microsoft.com,", StringComparison.OrdinalIgnoreCase))
                        {
                            var match = SidPattern.Match(uri);
                            // Only the first SID-shaped run inside the URI is taken.
                            if (match is not null && match.Success)
                                sid = match.Value;
                        }
                    }
                }
            }

            // Parse the NTDS Security Extension for the object SID; when present it takes
            // precedence over a SID found in the SAN. We scan the raw bytes as ASCII for the SID pattern.
            string? ntdsSid = null;
            // The extension's OID is built from the constant on each call. An absent extension
            // leaves ntdsSid null, so the SAN SID is used.
            var ntdsOctets = cert.GetExtensionValue(new DerObjectIdentifier(OidNtdsSecurityExt));
            if (ntdsOctets is not null)
            {
                // The extension's raw DER bytes are decoded as ASCII rather than parsed as ASN.1.
                // The SID is found by the same regex wherever its text appears among the tag and
                // length bytes.
                var raw = System.Text.Encoding.ASCII.GetString(ntdsOctets.GetOctets());
                var match = SidPattern.Match(raw);
                if (match.Success)
                    ntdsSid = match.Value;
            }

            // Example: SAN URI gives S-1-5-21-1-2-3 and the extension gives S-1-5-21-1-2-4; the
            // result carries S-1-5-21-1-2-4.
            return new Identity(upns, ntdsSid ?? sid);
        }
        catch
        {
            // Every failure, including bad casts inside the SAN walk, collapses to the same empty
            // result as blank input. Callers cannot tell a malformed certificate from one with no
            // identity data.
            return new Identity(Array.Empty<string>(), null);
        }
    }
}
