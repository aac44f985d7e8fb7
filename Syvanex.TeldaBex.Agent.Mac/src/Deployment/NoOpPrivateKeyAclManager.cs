using System.Runtime.Versioning;

using Syvanex.TeldaBex.Agent.Core.Deployment;

namespace Syvanex.TeldaBex.Agent.Mac.Deployment;

/// <summary>
/// On macOS, access to a keychain key is granted at import time (<c>-A</c> grants all
/// applications). Any <c>KeyConsumerAccounts</c> are therefore only logged; there is no
/// Windows-style file-system ACL to apply independently.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class NoOpPrivateKeyAclManager : IPrivateKeyAclManager
{
    private readonly ILogger<NoOpPrivateKeyAclManager> _logger;

    public NoOpPrivateKeyAclManager(ILogger<NoOpPrivateKeyAclManager> logger)
    {
        _logger = logger;
    }

    public void GrantRead(string thumbprint, IReadOnlyList<string> accounts)
    {
        if (accounts.Count > 0)
        {
            _logger.LogDebug("KeyConsumerAccounts ({Count}) are ignored on macOS; keychain access is granted at import time.", accounts.Count);
        }
    }
}
