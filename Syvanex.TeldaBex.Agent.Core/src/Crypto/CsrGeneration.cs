/*
 * Creates an RSA key pair and a SHA-256-signed PKCS#10 request for a given subject, and returns
 * both as PEM text. Generation validates the size and subject, builds the key pair and parses the
 * subject string. When alternative names are supplied, it wraps them as a non-critical
 * SubjectAlternativeName extension inside an extensionRequest attribute. Each SAN entry is mapped
 * by its kind to a GeneralName, with UPNs encoded as an otherName, and the key and the request
 * both go through the same PEM helper.
 */
using System.Globalization;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Syvanex.TeldaBex.Agent.Core.Crypto;

/// <summary>
/// A generated private key and its CSR. The private key is PEM-encoded with
/// no passphrase. Caller is responsible for keeping it secret and never
/// logging it.
/// </summary>
public sealed record KeyAndCsr(string PrivateKeyPem, string CsrPem);

public interface IKeyGenerator
{
    /// <summary>
    /// Generate an RSA key of <paramref name="keySize"/> bits and a PKCS#10 CSR
    /// signed with SHA-256 and the supplied subject DN.
    ///
    /// <para>
    /// <paramref name="subjectDn"/> is a comma-separated OID= or short-name
    /// list, e.g. <c>CN=host.example.net,O=Syvanex</c>. BouncyCastle
    /// understands common short names (CN, O, OU, C, L, ST) and OID= pairs.
    /// </para>
    /// <para>
    /// <paramref name="sans"/> are requested through a PKCS#9 extensionRequest
    /// attribute; an empty list requests none.
    /// </para>
    /// </summary>
    KeyAndCsr GenerateRsaWithCsr(int keySize, string subjectDn, IReadOnlyList<SanEntry> sans);
}

/// <summary>
/// BouncyCastle-backed <see cref="IKeyGenerator"/> implementation.
/// </summary>
public sealed class BouncyCastleKeyGenerator : IKeyGenerator
{
    /// <summary>
    /// One SecureRandom instance feeds both prime generation and the signature factory on every
    /// call.
    /// </summary>
    private readonly SecureRandom _random = new();

    public KeyAndCsr GenerateRsaWithCsr(int keySize, string subjectDn, IReadOnlyList<SanEntry> sans)
    {
        // Any size of 2048 or more is passed to the generator as given.
        if (keySize < 2048)
        {
            throw new ArgumentOutOfRangeException(nameof(keySize),
                "RSA key size must be at least 2048 bits.");
        }

        if (string.IsNullOrWhiteSpace(subjectDn))
        {
            throw new ArgumentException("Subject DN is required.", nameof(subjectDn));
        }

        // 1. Generate the key pair.
        var generator = new RsaKeyPairGenerator();
        // 65537 is the conventional RSA public exponent, and certainty 80 bounds the chance that a
        // generated factor is not prime at about 2^-80.
        var parameters = new RsaKeyGenerationParameters(
            publicExponent: Org.BouncyCastle.Math.BigInteger.ValueOf(65537),
            random: _random,
            strength: keySize,
            certainty: 80);
        generator.Init(parameters);
        var keyPair = generator.GenerateKeyPair();

        // 2. Build the CSR. X509Name parses the comma-separated DN.
        var subject = new X509Name(subjectDn);
        // Only the public half goes into the request; the private half is used solely to sign it.
        var subjectPublicInfo = keyPair.Public;

        var signatureFactory = new Asn1SignatureFactory(
            "SHA256WithRSA",
            keyPair.Private,
            _random);

        // SANs travel as an extensionRequest attribute carrying the
        // SubjectAlternativeName extension.
        Asn1Set? attributes = null;
        // With no SANs, attributes stays null and the request carries no extensionRequest.
        if (sans.Count > 0)
        {
            var generalNames = BuildSanGeneralNames(sans);
            // The false flag marks the extension non-critical, and its value is the DER encoding
            // of the GeneralNames sequence wrapped in an OCTET STRING, as X.509 extensions
            // require.
            var extensions = new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension>
            {
                [X509Extensions.SubjectAlternativeName] =
                    new X509Extension(false, new DerOctetString(generalNames.GetEncoded())),
            });
            // The attribute holds a SET containing one Extensions structure, and the outer DerSet
            // becomes the request's attribute set.
            attributes = new DerSet(new AttributePkcs(
                PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,
                new DerSet(extensions)));
        }

        var csr = new Pkcs10CertificationRequest(
            signatureFactory,
            subject,
            subjectPublicInfo,
            attributes);

        // 3. Encode both to PEM.
        var privateKeyPem = WritePem(keyPair.Private);
        var csrPem = WritePem(csr);

        return new KeyAndCsr(privateKeyPem, csrPem);
    }

    private static GeneralNames BuildSanGeneralNames(IReadOnlyList<SanEntry> sans)
    {
        // Entries keep their input order, and an unsupported kind throws here, after the key pair
        // has already been generated, so no request is returned.
        return new GeneralNames(sans.Select(san => san.Kind switch
        {
            SanKind.DnsName => new GeneralName(GeneralName.DnsName, san.Value),
            SanKind.IpAddress => new GeneralName(GeneralName.IPAddress, san.Value),
            SanKind.Rfc822Name => new GeneralName(GeneralName.Rfc822Name, san.Value),
            SanKind.Uri => new GeneralName(GeneralName.UniformResourceIdentifier, san.Value),
            SanKind.Upn => BuildUpnGeneralName(san.Value),
            _ => throw new ArgumentOutOfRangeException(nameof(sans), $"Unsupported SAN kind: {san.Kind}"),
        }).ToArray());
    }

    // Microsoft UPN otherName: OID 1.3.6.1.4.1.311.20.2.3 with an explicitly
    // tagged UTF8String value.
    private static GeneralName BuildUpnGeneralName(string upn)
    {
        return new GeneralName(GeneralName.OtherName, new DerSequence(
            new DerObjectIdentifier("1.3.6.1.4.1.311.20.2.3"),
            new DerTaggedObject(true, 0, new DerUtf8String(upn))));
    }

    /// <summary>
    /// BouncyCastle picks the PEM label from the object's type, so one helper serves both the key
    /// and the request, and neither is encrypted.
    /// </summary>
    private static string WritePem(object obj)
    {
        using var sw = new StringWriter(CultureInfo.InvariantCulture);
        var writer = new PemWriter(sw);
        writer.WriteObject(obj);
        // PemWriter targets text streams; PEM is plain ASCII so encoding doesn't matter.
        return sw.ToString();
    }
}
