/*
 * Holds connection settings for one logon-management server; TLS verification is performed unless
 * a caller sets SkipTlsVerification to true.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record SyvanexAutologonManagerDeploymentConfig
{
    public required string Host { get; init; }

    public int Port { get; init; } = 443;

    public required string EncryptedAdminToken { get; init; }

    public bool SkipTlsVerification { get; init; } = false;

    public int TimeoutSeconds { get; init; } = 60;
}
