/*
 * Keeps one current client certificate behind a lock and mirrors it into an HTTP handler's
 * certificate collection. AttachToHandler may run before or after the first SetCertificate,
 * because attaching copies any existing certificate in and every later set clears and refills the
 * attached collection. The provider owns the certificate it holds and disposes it when it is
 * replaced or when the provider is disposed.
 */
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Agent.Core.Http;

/// <summary>
/// Holds the active mTLS client certificate.
///
/// The handler's certificate collection is attached once; after that, every
/// call to <see cref="SetCertificate"/> replaces the collection's contents so
/// the next TLS handshake presents the new cert. The previous cert is
/// disposed after the swap.
/// </summary>
public sealed class MtlsCertificateProvider : IDisposable
{
    private readonly object _lock = new();
    private X509Certificate2? _cert;
    private X509CertificateCollection? _handlerCollection;

    /// <summary>
    /// Returns the live instance rather than a copy, and a later SetCertificate disposes it.
    /// </summary>
    public X509Certificate2? TryGetCertificate()
    {
        lock (_lock)
        {
            return _cert;
        }
    }

    public void AttachToHandler(X509CertificateCollection collection)
    {
        lock (_lock)
        {
            _handlerCollection = collection;
            if (_cert is not null)
            {
                collection.Add(_cert);
            }
        }
    }

    public void SetCertificate(X509Certificate2 cert)
    {
        X509Certificate2? old;
        lock (_lock)
        {
            old = _cert;
            _cert = cert;
            if (_handlerCollection is not null)
            {
                // Replace the handler's view so the next handshake picks
                // up the new cert.
                _handlerCollection.Clear();
                _handlerCollection.Add(cert);
            }
        }
        // Disposal runs outside the lock, so the lock is held only for the swap itself.
        old?.Dispose();
    }

    /// <summary>
    /// The handler collection is only forgotten, not cleared, so it may still reference the
    /// certificate disposed below.
    /// </summary>
    public void Dispose()
    {
        X509Certificate2? c;
        lock (_lock)
        {
            c = _cert;
            _cert = null;
            _handlerCollection = null;
        }
        c?.Dispose();
    }
}
