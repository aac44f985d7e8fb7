/*
 * Holds connection settings for one firewall: management port 4444 by default, the certificate
 * name, and whether the web admin certificate is updated, on by default.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record SophosFirewallDeploymentConfig
{
    public required string Host { get; init; }

    public int Port { get; init; } = 4444;

    public required string Username { get; init; }

    public required string EncryptedPassword { get; init; }

    public required string CertificateName { get; init; }

    public bool UpdateWebAdminCertificate { get; init; } = true;

    public bool SkipTlsVerification { get; init; } = false;

    public int TimeoutSeconds { get; init; } = 60;
}
