/*
 * Immutable settings for running one script on an SSH host, using the same port and credential
 * fields as the Linux file record.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record SshCommandDeploymentConfig
{
    public required string Host { get; init; }
    public int SshPort { get; init; } = 22;
    public required string Username { get; init; }
    public SshCredentialType CredentialType { get; init; } = SshCredentialType.PrivateKey;
    public string EncryptedPassword { get; init; }
    public string EncryptedPrivateKey { get; init; }
    public required string Script { get; init; }
    /// <summary>
    /// Given in seconds; two minutes unless set.
    /// </summary>
    public int TimeoutSeconds { get; init; } = 120;
}
