/*
 * Immutable record holding a CA's full CRL, delta CRL and OCSP URLs.
 */
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Crypto;

public sealed record CaRevocationUrls(
    string FullCrlUrl,
    string DeltaCrlUrl,
    string OcspUrl);
