namespace Syvanex.TeldaBex.Agent.Core.Deployment;

/// <summary>
/// Extends the ACL on a certificate's private key, so another local
/// process can read the key.
/// </summary>
public interface IPrivateKeyAclManager
{
    /// <summary>
    /// Grants the specified accounts read access to the private key of the
    /// certificate with the given thumbprint.
    /// </summary>
    void GrantRead(string thumbprint, IReadOnlyList<string> accounts);
}
