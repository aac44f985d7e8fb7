/*
 * Takes three paths that mirror the mTLS cert, wrapped key and CA options.
 */
namespace Syvanex.TeldaBex.Agent.Core.Platform;

public interface IIdentityFilePermissions
{
    void Reconcile(string certPemPath, string wrappedKeyPath, string caBundlePath);
}
