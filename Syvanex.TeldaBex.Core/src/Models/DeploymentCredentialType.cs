/*
 * Credential kinds for deployment; default(DeploymentCredentialType) is Windows.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum DeploymentCredentialType
{
    Windows,
    Ssh,
    ApiToken,
    TlsClientCert,
    WindowsAdmin = Windows
}
