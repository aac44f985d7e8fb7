/*
 * Turns a certificate PEM and a private-key PEM into one X509Certificate2.
 */
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Agent.Core.Platform;

public interface IClientCertificateFactory
{
    X509Certificate2 Materialize(string certificatePem, string privateKeyPem);
}
