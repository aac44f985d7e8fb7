using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace Syvanex.TeldaBex.Core.Services.Apple;

/// <summary>Describes a server certificate.</summary>
/// <param name="Subject">Subject distinguished name.</param>
/// <param name="Issuer">Issuer distinguished name.</param>
/// <param name="CommonName">Subject common name.</param>
/// <param name="Sha256">SHA-256 fingerprint of the certificate.</param>
/// <param name="NotAfter">Expiry.</param>
/// <param name="IsSelfSigned">True when the certificate is its own issuer.</param>
/// <param name="Pem">The certificate in PEM form.</param>
public sealed record ServerCertificateInfo(string Subject, string Issuer, string CommonName, string Sha256, DateTime NotAfter, bool IsSelfSigned, string Pem);
