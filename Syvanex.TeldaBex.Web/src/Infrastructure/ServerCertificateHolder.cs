/*
 * Keeps the HTTPS listener's certificate context and its leaf and replaces both from a PFX.
 * SetFromPfx loads the whole PKCS#12 collection, picks the leaf, gathers intermediates, builds the
 * context and only then publishes it, and readers take the fields without locking.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Singleton that owns the listener's current <see cref="SslStreamCertificateContext"/>.
/// When <see cref="Context"/> is read on every new TLS connection, swapping it makes the
/// new certificate take effect for all subsequent connections WITHOUT restarting the listener.
/// Connections already established keep the certificate they handshook with until they reconnect.
/// </summary>
public sealed class ServerCertificateHolder
{
    /// <summary>
    /// Volatile so a listener thread reading Context sees the newest reference written by
    /// SetFromPfx.
    /// </summary>
    private volatile SslStreamCertificateContext? _context;
    private volatile X509Certificate2? _leaf;

    public SslStreamCertificateContext? Context => _context;
    public X509Certificate2? Leaf => _leaf;

    /// <summary>
    /// Builds the TLS context from a PFX and swaps it in atomically. The first certificate with a
    /// private key is the leaf; the other certificates in the PFX that are not self-signed
    /// (the intermediates) are carried along in the context so they are served with it.
    /// </summary>
    public void SetFromPfx(byte[] pfxBytes, string? password)
    {
        // On Windows the key goes into the machine key set and is removed again when the
        // certificate is released; elsewhere the key is ephemeral and held only in memory.
        var flags = OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable
            : X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.Exportable;
        var all = X509CertificateLoader.LoadPkcs12Collection(pfxBytes, password, flags).OfType<X509Certificate2>().ToList();
        // The first certificate in collection order with a private key wins; when none has one
        // this throws before any field changes, so the current certificate stays.
        var leaf = all.FirstOrDefault(c => c.HasPrivateKey) ?? throw new InvalidOperationException("The server PFX contains no certificate with a private key.");

        var chain = new X509Certificate2Collection();
        // Skips the leaf by thumbprint and every self-issued certificate, so roots are not sent.
        foreach (var cert in all)
            if (!cert.Thumbprint.Equals(leaf.Thumbprint, StringComparison.OrdinalIgnoreCase) && !cert.Subject.Equals(cert.Issuer, StringComparison.OrdinalIgnoreCase)) chain.Add(cert);

        var ctx = SslStreamCertificateContext.Create(leaf, chain, offline: true); // offline: don't download a chain in the handshake path
        foreach (var cert in all)
            if (!ReferenceEquals(cert, leaf) && !chain.Contains(cert)) cert.Dispose();
        _context = ctx; // single reference swap - new connections see the new cert immediately
        _leaf    = leaf;
    }
}
