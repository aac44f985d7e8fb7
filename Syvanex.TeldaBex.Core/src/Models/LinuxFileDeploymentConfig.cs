/*
 * Immutable settings for copying certificate, key and optional chain files to one SSH host.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record LinuxFileDeploymentConfig
{
    public required string Host { get; init; }
    public int SshPort { get; init; } = 22;
    public required string Username { get; init; }
    /// <summary>
    /// Defaults to key authentication; neither secret field below is required, so nothing here
    /// enforces the one that CredentialType needs.
    /// </summary>
    public SshCredentialType CredentialType { get; init; } = SshCredentialType.PrivateKey;
    public string EncryptedPassword { get; init; }
    public string EncryptedPrivateKey { get; init; }
    public required string CertPath { get; init; }
    public required string KeyPath { get; init; }
    public string ChainPath { get; init; }
    public string ReloadCommand { get; init; }
    public string FileOwner { get; init; }
    public string FileMode { get; init; }
}
