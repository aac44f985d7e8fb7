/*
 * Converts certificate material between PEM, DER, PKCS#7 and PFX for the portal's converter tool.
 * The certificate upload may be a PEM bundle (certificates, PKCS#7 blocks and an inline private
 * key), a DER certificate, a PKCS#7 bundle or a PFX opened with the given password; an optional key
 * upload (PEM or DER, PKCS#8 or PKCS#1, encrypted or not) and chain upload add to it. The leaf is
 * the certificate the private key belongs to, or else the first certificate; every other
 * certificate forms the chain. Output: PEM holds the leaf, the chain and the key (encrypted when an
 * output password is given); DER holds only the leaf; PKCS#7 holds leaf and chain; PFX needs a
 * key. Nothing is stored. Every refusal is a CertConversionException whose message is meant for
 * the user.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcX509Parser = Org.BouncyCastle.X509.X509CertificateParser;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>The output formats the converter writes.</summary>
public enum CertConversionFormat
{
    /// <summary>
    /// Each value picks one branch of the switch in Convert, and that branch alone decides what
    /// goes into the output file.
    /// </summary>
    Pem,
    Der,
    Pkcs7,
    Pfx,
}

/// <summary>The converted file plus one-line facts about what went into it.</summary>
public sealed record CertConversionResult(byte[] Data, string ContentType, string FileExtension, IReadOnlyList<string> Info);

/// <summary>The uploaded material cannot be converted; the message is shown to the user.</summary>
public sealed class CertConversionException : Exception
{
    public CertConversionException(string message) : base(message) { }
    public CertConversionException(string message, Exception inner) : base(message, inner) { }
}

public sealed partial class CertificateConversionService
{
    /// <summary>
    /// Reads the certificate file first, then the key file, then the chain file, all into one
    /// Material. A key file replaces any key found in the certificate file. A key inside the chain
    /// file is kept only when none was found before, because Read uses ??= and ReadPfx checks for
    /// null. The same password opens every input.
    /// </summary>
    public CertConversionResult Convert(
        byte[] certificateFile,
        byte[]? keyFile,
        byte[]? chainFile,
        string? password,
        CertConversionFormat outputFormat,
        string? outputPassword)
    {
        // A null certificate file fails with ArgumentNullException rather than a
        // CertConversionException.
        ArgumentNullException.ThrowIfNull(certificateFile);
        var material = new Material();
        Read(certificateFile, password, material, "certificate file");
        // A null or empty key or chain upload counts as no upload at all.
        if (keyFile is { Length: > 0 })
            material.KeyPkcs8 = ReadKey(keyFile, password);
        if (chainFile is { Length: > 0 })
            Read(chainFile, password, material, "chain file");

        // Checked only after the chain file is read, so a certificate file that holds only a key
        // passes when the chain file supplies the certificates.
        if (material.Certificates.Count == 0)
            throw new CertConversionException("The certificate file contains no certificate.");

        // The leaf is the certificate the key belongs to; without a key it is the first one read.
        var certs = material.Certificates.DistinctBy(c => c.Thumbprint).ToList();
        X509Certificate2 leaf = certs[0];
        X509Certificate2? leafWithKey = null;
        if (material.KeyPkcs8 is not null)
        {
            // Tries each certificate in read order; the first one whose public key matches wins,
            // and leafWithKey is a new copy that carries the key.
            foreach (var c in certs)
            {
                leafWithKey = TryAttachKey(c, material.KeyPkcs8);
                if (leafWithKey is not null) { leaf = c; break; }
            }
            // A key that matches none of the certificates is refused rather than left out of the
            // output without notice.
            if (leafWithKey is null)
                throw new CertConversionException("The private key does not belong to any of the uploaded certificates.");
        }
        // The chain keeps read order; it is not sorted by issuer.
        var chain = certs.Where(c => c.Thumbprint != leaf.Thumbprint).ToList();

        // NotAfter comes back in local time, so it is converted before it is labelled UTC.
        var info = new List<string>
        {
            $"Subject: {leaf.Subject}",
            $"Issuer: {leaf.Issuer}",
            $"Valid until: {leaf.NotAfter.ToUniversalTime():yyyy-MM-dd HH:mm} UTC",
        };
        if (chain.Count > 0) info.Add($"Chain certificates: {chain.Count}");

        switch (outputFormat)
        {
            case CertConversionFormat.Pem:
            {
                var sb = new StringBuilder();
                // OrderBy is stable, so the leaf comes first and the others keep their order: with
                // certs A, B, C and leaf B, the output is B, A, C.
                foreach (var c in certs.OrderBy(c => c.Thumbprint == leaf.Thumbprint ? 0 : 1))
                    sb.Append(c.ExportCertificatePem()).Append('\n');
                if (leafWithKey is not null)
                {
                    // The using disposes the copy that ExportableKey returns, not the key held by
                    // leafWithKey.
                    using var key = ExportableKey(leafWithKey);
                    // An empty or null output password writes the key unencrypted; otherwise it is
                    // written as encrypted PKCS#8 with AES-256-CBC and PBKDF2-SHA256 at 100,000
                    // iterations.
                    sb.Append(string.IsNullOrEmpty(outputPassword)
                        ? key.ExportPkcs8PrivateKeyPem()
                        : key.ExportEncryptedPkcs8PrivateKeyPem(outputPassword,
                            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000))).Append('\n');
                    info.Add(string.IsNullOrEmpty(outputPassword) ? "Private key: included (unencrypted)" : "Private key: included (encrypted)");
                }
                return new CertConversionResult(Encoding.ASCII.GetBytes(sb.ToString()), "application/x-pem-file", "pem", info);
            }

            case CertConversionFormat.Der:
                // The note is added only when something was actually dropped.
                if (chain.Count > 0 || leafWithKey is not null)
                    info.Add("DER holds a single certificate: chain and key were left out");
                return new CertConversionResult(leaf.RawData, "application/pkix-cert", "cer", info);

            case CertConversionFormat.Pkcs7:
            {
                var collection = new X509Certificate2Collection(leaf);
                collection.AddRange(chain.ToArray());
                if (leafWithKey is not null) info.Add("PKCS#7 holds certificates only: the key was left out");
                // Export is declared nullable, hence the null-forgiving operator.
                return new CertConversionResult(collection.Export(X509ContentType.Pkcs7)!, "application/x-pkcs7-certificates", "p7b", info);
            }

            case CertConversionFormat.Pfx:
            {
                // leafWithKey is set only when a key matched a certificate in the loop above.
                if (leafWithKey is null)
                    throw new CertConversionException("A PFX needs the private key: upload the key file, or a PEM or PFX that contains it.");
                var collection = new X509Certificate2Collection(leafWithKey);
                collection.AddRange(chain.ToArray());
                info.Add("Private key: included");
                // A null output password exports the PFX with an empty password.
                return new CertConversionResult(collection.Export(X509ContentType.Pfx, outputPassword ?? string.Empty)!,
                    "application/x-pkcs12", "pfx", info);
            }

            // Reached only by enum values outside the four that are declared.
            default:
                throw new CertConversionException($"Unknown output format '{outputFormat}'.");
        }
    }

    /// <summary>
    /// Gathers every Read and ReadKey call for one conversion. Certificates are kept in the order
    /// they were read, and KeyPkcs8 is always unencrypted PKCS#8 DER.
    /// </summary>
    private sealed class Material
    {
        public List<X509Certificate2> Certificates { get; } = [];
        public byte[]? KeyPkcs8 { get; set; }
    }

    /// <summary>
    /// Text with a PEM marker is parsed block by block; any other input is sniffed as DER, PKCS#7
    /// or PFX.
    /// </summary>
    private static void Read(byte[] data, string? password, Material into, string what)
    {
        if (LooksLikePem(data))
        {
            var text = Encoding.ASCII.GetString(data);
            var found = false;
            // Block labels that are not listed below are skipped, but they still count as found.
            foreach (Match m in PemBlock().Matches(text))
            {
                found = true;
                // Covers "PRIVATE KEY", "RSA PRIVATE KEY", "EC PRIVATE KEY" and "ENCRYPTED PRIVATE
                // KEY". Only that block's own text goes to ReadKey, so headers such as Proc-Type
                // reach the PEM reader unchanged.
                var label = m.Groups[1].Value;
                if (label.EndsWith("PRIVATE KEY", StringComparison.Ordinal))
                {
                    into.KeyPkcs8 ??= ReadKey(Encoding.ASCII.GetBytes(m.Value), password);
                    continue;
                }
                byte[] der;
                // System.Convert has to be written out because this class's own Convert method
                // hides the type name. FromBase64String skips the line breaks inside the body.
                try { der = System.Convert.FromBase64String(m.Groups[2].Value); }
                catch (FormatException ex) { throw new CertConversionException($"The {what} has a damaged {label} block.", ex); }
                if (label is "CERTIFICATE" or "X509 CERTIFICATE" or "TRUSTED CERTIFICATE")
                    into.Certificates.Add(LoadDer(der, what));
                else if (label is "PKCS7" or "CMS")
                    into.Certificates.AddRange(ReadPkcs7(der, what));
            }
            // Happens when the text has a BEGIN marker but no complete block, for example when the
            // END label differs from the BEGIN label.
            if (!found)
                throw new CertConversionException($"The {what} is text but holds no PEM block.");
            return;
        }

        switch (X509Certificate2.GetCertContentType(data))
        {
            case X509ContentType.Cert:
                into.Certificates.Add(LoadDer(data, what));
                break;
            case X509ContentType.Pkcs7:
                into.Certificates.AddRange(ReadPkcs7(data, what));
                break;
            case X509ContentType.Pkcs12:
                ReadPfx(data, password, into, what);
                break;
            default:
                throw new CertConversionException($"The {what} is not a certificate, PKCS#7 or PFX file.");
        }
    }

    /// <summary>
    /// Exportable is required so the key can be taken out as PKCS#8 below. A null password is tried
    /// as an empty one.
    /// </summary>
    private static void ReadPfx(byte[] data, string? password, Material into, string what)
    {
        X509Certificate2Collection pfx;
        try
        {
            pfx = X509CertificateLoader.LoadPkcs12Collection(data, password ?? string.Empty, X509KeyStorageFlags.Exportable);
        }
        catch (CryptographicException ex)
        {
            throw new CertConversionException($"The {what} is a PFX that could not be opened: check the password.", ex);
        }
        foreach (var c in pfx)
        {
            // Only the first key-bearing certificate gives its key, and only when no key was read
            // earlier.
            if (c.HasPrivateKey && into.KeyPkcs8 is null)
            {
                using var key = ExportableKey(c);
                into.KeyPkcs8 = key.ExportPkcs8PrivateKey();
            }
            // The certificate is loaded again from RawData, so Material holds copies without keys.
            // The key travels only as PKCS#8 until TryAttachKey puts it back.
            into.Certificates.Add(X509CertificateLoader.LoadCertificate(c.RawData));
        }
    }

    private static X509Certificate2 LoadDer(byte[] der, string what)
    {
        try { return X509CertificateLoader.LoadCertificate(der); }
        catch (CryptographicException ex) { throw new CertConversionException($"The {what} holds a certificate that cannot be read.", ex); }
    }

    /// <summary>
    /// BouncyCastle parses the bundle, and each certificate is re-encoded for the .NET loader.
    /// </summary>
    private static IEnumerable<X509Certificate2> ReadPkcs7(byte[] der, string what)
    {
        try
        {
            // ToList forces the lazy Select to run inside the try; without it, a parse failure
            // would surface later and escape this message.
            return new BcX509Parser().ReadCertificates(der)
                .Select(c => X509CertificateLoader.LoadCertificate(c.GetEncoded()))
                .ToList();
        }
        catch (Exception ex) when (ex is not CertConversionException)
        {
            throw new CertConversionException($"The {what} holds a PKCS#7 bundle that cannot be read.", ex);
        }
    }

    /// <summary>Reads a private key in any common encoding and returns it as unencrypted PKCS#8 DER.</summary>
    private static byte[] ReadKey(byte[] data, string? password)
    {
        // Any failure other than the service's own exception becomes one message that also hints
        // at a password.
        try
        {
            if (LooksLikePem(data))
            {
                // The PEM reader asks Password for a password only when it meets an encrypted
                // block.
                var reader = new PemReader(new StringReader(Encoding.ASCII.GetString(data)), new Password(password));
                object? obj;
                while ((obj = reader.ReadObject()) is not null)
                {
                    // A PKCS#1 or EC key block comes back as a key pair whose private half is
                    // taken. A PKCS#8 block comes back as the key itself. The first private key
                    // found is returned.
                    var key = obj switch
                    {
                        Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair pair => pair.Private,
                        Org.BouncyCastle.Crypto.AsymmetricKeyParameter { IsPrivate: true } p => p,
                        _ => null,
                    };
                    if (key is not null)
                        return PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetDerEncoded();
                }
                // This message passes through the outer filter unchanged.
                throw new CertConversionException("The key file holds no private key.");
            }

            // DER: PKCS#8, encrypted PKCS#8, or a bare PKCS#1 RSA key.
            try { return PrivateKeyInfoFactory.CreatePrivateKeyInfo(PrivateKeyFactory.CreateKey(data)).GetDerEncoded(); }
            catch (Exception) when (!string.IsNullOrEmpty(password))
            {
                // The filter sends a failed plain parse here only when a password was given; this
                // branch then reads encrypted PKCS#8.
                var decrypted = PrivateKeyFactory.DecryptKey(password.ToCharArray(), data);
                return PrivateKeyInfoFactory.CreatePrivateKeyInfo(decrypted).GetDerEncoded();
            }
            catch (Exception)
            {
                // Without a password, DER that is not PKCS#8 is read as a bare PKCS#1 RSA key. A
                // throw inside the branch above does not reach this catch.
                var rsa = RsaPrivateKeyStructure.GetInstance(data);
                return PrivateKeyInfoFactory.CreatePrivateKeyInfo(new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(rsa)).GetDerEncoded();
            }
        }
        catch (Exception ex) when (ex is not CertConversionException)
        {
            throw new CertConversionException(
                "The private key could not be read. If it is encrypted, give its password.", ex);
        }
    }

    /// <summary>The certificate carrying this key, or null when the key is not the certificate's.</summary>
    private static X509Certificate2? TryAttachKey(X509Certificate2 cert, byte[] pkcs8)
    {
        // The first case imports the key as RSA and the second as ECDSA; a certificate with any
        // other key algorithm gets null.
        try
        {
            switch (cert.GetKeyAlgorithm())
            {
                case "1.2.840.113549.1.1.1":
                {
                    using var rsa = RSA.Create();
                    // The import throws CryptographicException when the bytes are not a key of
                    // this algorithm, and CopyWithPrivateKey throws ArgumentException when the key
                    // does not match the public key. The catch below turns both into null.
                    rsa.ImportPkcs8PrivateKey(pkcs8, out _);
                    return cert.CopyWithPrivateKey(rsa);
                }
                case "1.2.840.10045.2.1":
                {
                    using var ec = ECDsa.Create();
                    ec.ImportPkcs8PrivateKey(pkcs8, out _);
                    return cert.CopyWithPrivateKey(ec);
                }
                default:
                    return null;
            }
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // A key of another algorithm or one that does not match the public key.
            return null;
        }
    }

    private static AsymmetricAlgorithm ExportableKey(X509Certificate2 cert)
    {
        // Keys from a PFX opened on some platforms refuse a plain export; round-tripping through an
        // encrypted export always works for an exportable key.
        AsymmetricAlgorithm key = (AsymmetricAlgorithm?)cert.GetRSAPrivateKey() ?? cert.GetECDsaPrivateKey()
            ?? throw new CertConversionException("Only RSA and ECDSA private keys can be converted.");
        // The fixed password and single iteration only protect a blob that stays in memory and is
        // imported again at once.
        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes128Cbc, HashAlgorithmName.SHA256, 1);
        var blob = key.ExportEncryptedPkcs8PrivateKey("x", pbe);
        // The copy has the same algorithm as the source key.
        AsymmetricAlgorithm copy = key is RSA ? RSA.Create() : ECDsa.Create();
        copy.ImportEncryptedPkcs8PrivateKey("x", blob, out _);
        // The caller owns and disposes the returned copy.
        key.Dispose();
        return copy;
    }

    /// <summary>
    /// Only the first 4096 bytes are searched. Bytes outside ASCII decode to '?', so binary input
    /// cannot be mistaken for a marker.
    /// </summary>
    private static bool LooksLikePem(byte[] data)
    {
        var head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 4096));
        return head.Contains("-----BEGIN ", StringComparison.Ordinal);
    }

    /// <summary>
    /// The backreference makes the END label equal the BEGIN label. The lazy body with Singleline
    /// spans lines but stops at the first matching END, so every block matches on its own. Group 2
    /// is the base64 body.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN ([A-Z0-9 ]+)-----(.*?)-----END \1-----", RegexOptions.Singleline)]
    private static partial Regex PemBlock();

    /// <summary>
    /// A null password is handed over as an empty one.
    /// </summary>
    private sealed class Password(string? value) : IPasswordFinder
    {
        public char[] GetPassword() => (value ?? string.Empty).ToCharArray();
    }
}
