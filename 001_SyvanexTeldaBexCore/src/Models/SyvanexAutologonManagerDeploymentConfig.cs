/*
 * Holds connection settings for one logon-management server; TLS verification stays skipped unless
 * a caller sets SkipTlsVerification to false.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record SyvanexAutologonManagerDeploymentConfig
{
    public required string Host { get; init; }

    public int Port { get; init; } = 443;

    public required string EncryptedAdminToken { get; init; }

    public bool SkipTlsVerification { get; init; } = true;

    public int TimeoutSeconds { get; init; } = 60;
}
