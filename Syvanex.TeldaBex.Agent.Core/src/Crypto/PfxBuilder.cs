/*
 * Turns a PEM certificate and a PEM private key into password-protected PKCS#12 bytes. Build
 * validates its three inputs, parses the first PEM object of each, and derives one alias from the
 * certificate's CN and expiry. It then stores the certificate and the key under that same alias,
 * so the key entry is paired with its certificate. The caller must supply a key that belongs to
 * the certificate, because the pairing is taken as given.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Syvanex.TeldaBex.Agent.Core.Crypto;

/// <summary>
/// Builds a PKCS#12 (.pfx) container from a PEM certificate + PEM private key
/// + a password. Import-agnostic: the caller decides what to do with the
/// returned bytes.
/// </summary>
public interface IPfxBuilder
{
    /// <param name="certPem">X.509 certificate PEM (single cert).</param>
    /// <param name="keyPem">Private key PEM.</param>
    /// <param name="password">PFX password. Required.</param>
    /// <returns>PKCS#12 bytes.</returns>
    byte[] Build(string certPem, string keyPem, string password);
}

/// <summary>
/// BouncyCastle-backed PKCS#12 builder. No platform import logic and no
/// cert store assumptions; the raw PFX bytes are the contract.
/// </summary>
public sealed class BouncyCastlePfxBuilder : IPfxBuilder
{
    public byte[] Build(string certPem, string keyPem, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(certPem);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPem);
        // Empty or whitespace-only passwords are rejected, so every bundle produced here is
        // password-protected.
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        var cert = ParseCert(certPem);
        var key = ParsePrivateKey(keyPem);

        // Storage key inside pkcs12: use the cert's CN + expiry as the friendly name
        // so certificate viewers show a recognizable, expiry-aware label
        // instead of a naked hostname.
        var alias = BuildAlias(cert);

        // A fresh in-memory store is created on each call, so no entries carry over between
        // builds.
        var store = new Pkcs12StoreBuilder().Build();
        var certEntry = new X509CertificateEntry(cert);
        store.SetCertificateEntry(alias, certEntry);
        // The key's chain is just the single leaf certificate, so no intermediate certificates end
        // up in the bundle.
        store.SetKeyEntry(alias, new AsymmetricKeyEntry(key), new[] { certEntry });

        using var ms = new MemoryStream();
        // The new SecureRandom supplies the salts used when the store is encrypted and
        // MAC-protected with the password.
        store.Save(ms, password.ToCharArray(), new SecureRandom());
        return ms.ToArray();
    }

    /// <summary>
    /// A subject with no usable CN still produces a label, because the display-name helper
    /// substitutes its fallback text.
    /// </summary>
    internal static string BuildAlias(X509Certificate cert)
    {
        // SubjectDN.ToString() returns the BC short-name form, e.g.
        // "CN=host.example.net,O=Syvanex" — pull the CN out (defensive
        // fallback when absent), then ask CertificateDisplayName to roll
        // it up with the expiry.
        return CertificateDisplayName.For(ExtractCn(cert.SubjectDN?.ToString()), cert.NotAfter);
    }

    internal static string? ExtractCn(string? subjectDn)
    {
        if (string.IsNullOrWhiteSpace(subjectDn)) return null;
        // Splitting on '+' as well as ',' also finds a CN inside a multi-valued RDN such as
        // CN=a+OU=b, and the first non-empty CN wins.
        foreach (var raw in subjectDn.Split(',', '+'))
        {
            var part = raw.Trim();
            if (part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                // Example: the part "CN= host.example.net" yields "host.example.net", while a bare
                // "CN=" is skipped and the search continues.
                var cn = part[3..].Trim();
                if (!string.IsNullOrWhiteSpace(cn)) return cn;
            }
        }
        return null;
    }

    private static X509Certificate ParseCert(string certPem)
    {
        using var reader = new PemReader(new StringReader(certPem));
        // Only the first PEM object is read and anything after it is ignored; a first object that
        // is not a certificate throws, naming its type.
        var obj = reader.ReadObject() ?? throw new InvalidOperationException("Certificate PEM was empty.");
        return obj as X509Certificate
            ?? throw new InvalidOperationException(
                "Expected an X.509 certificate PEM; got " + obj.GetType().Name + ".");
    }

    private static AsymmetricKeyParameter ParsePrivateKey(string keyPem)
    {
        using var reader = new PemReader(new StringReader(keyPem));
        // A public key passes the type test but fails IsPrivate, so it falls to the error branch
        // along with any other kind of PEM object.
        var obj = reader.ReadObject() ?? throw new InvalidOperationException("Private key PEM was empty.");

        // PemReader returns either an AsymmetricCipherKeyPair (traditional
        // key-pair blocks) or an AsymmetricKeyParameter (e.g. PKCS#8 blocks).
        return obj switch
        {
            AsymmetricCipherKeyPair pair => pair.Private,
            AsymmetricKeyParameter param when param.IsPrivate => param,
            _ => throw new InvalidOperationException(
                "Expected a private key PEM; got " + obj.GetType().Name + "."),
        };
    }
}
