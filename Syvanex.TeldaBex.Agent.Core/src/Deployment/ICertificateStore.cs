using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Agent.Core.Deployment;

/// <summary>
/// Abstraction over the local certificate store (CurrentUser\My for
/// the user agent, LocalMachine\My for the machine agent). Lets the deploy
/// worker be unit-tested with a fake, and keeps the worker Windows-API-free.
/// </summary>
public interface ICertificateStore
{
    /// <summary>Returns true if a cert with the given thumbprint is present.</summary>
    bool Contains(string thumbprint);

    /// <summary>
    /// Installs the PFX into the local My store. Throws on failure.
    /// </summary>
    /// <param name="exportable">When
    /// true the installed cert's private key is marked exportable
    /// (<c>X509KeyStorageFlags.Exportable</c>) so the consuming app can
    /// export it to PEM.</param>
    void Install(byte[] pfxBytes, string password, bool exportable);

    /// <summary>Removes the cert with the given thumbprint from the store. No-op if absent.</summary>
    void Uninstall(string thumbprint);

    /// <summary>
    /// Installs a CA certificate: <c>asRoot=true</c> goes to
    /// LocalMachine\Root (Trusted Root CAs), <c>false</c> into the issuing-chain
    /// store (LocalMachine\CA) so it is offered as an intermediate for path
    /// building. Returns false when the cert was already present.
    /// </summary>
    bool InstallCaCertificate(X509Certificate2 caCert, bool asRoot);
}
