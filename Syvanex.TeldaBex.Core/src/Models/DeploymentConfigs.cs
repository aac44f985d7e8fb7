/*
 * Records describe how to push a certificate to three kinds of target: a script host over WinRM,
 * an HTTP endpoint, or a firewall reached over SSH. Only the members marked required must be set,
 * and most of the others start with defaults. The FortiGate record also works out which virtual
 * domains receive the VPN certificate, using its domain list, its VPN flag and its main domain.
 */
using System.Text.Json;

namespace Syvanex.TeldaBex.Core.Models;

public sealed record PowerShellDeploymentConfig
{
    public required string Host { get; init; }
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; }
    public required string Username { get; init; }
    public required string EncryptedPassword { get; init; }
    public required string Script { get; init; }
    public int TimeoutSeconds { get; init; } = 120;
}

public sealed record WebhookDeploymentConfig
{
    public required string Url { get; init; }
    public string HttpMethod { get; init; } = "POST";
    public string? HeadersJson { get; init; }
    public string? EncryptedBearerToken { get; init; }
    public string? PayloadTemplate { get; init; }
    public string? ContentType { get; init; } = "application/json";
    public bool SkipTlsVerification { get; init; }
    public int TimeoutSeconds { get; init; } = 60;
}

public sealed record FortinetDeploymentConfig
{
    public required string Host { get; init; }
    public int SshPort { get; init; } = 22;
    public required string Username { get; init; }
    /// <summary>
    /// Both secret fields below are nullable, and nothing in this record checks that the one
    /// matching CredentialType is filled.
    /// </summary>
    public SshCredentialType CredentialType { get; init; }
    public string? EncryptedPassword { get; init; }
    public string? EncryptedPrivateKey { get; init; }
    public required string CertificateName { get; init; }
    public string? ConfigPath { get; init; } = "system certificate local";
    public string? Vdom { get; init; }
    public bool UpdateManagementCert { get; init; } = true;
    public int TimeoutSeconds { get; init; } = 60;
}

public sealed record FortiGateFirewallDeploymentConfig
{
    public required string Host { get; init; }
    public int SshPort { get; init; } = 22;
    public required string Username { get; init; }
    public SshCredentialType CredentialType { get; init; }
    public string? EncryptedPassword { get; init; }
    public string? EncryptedPrivateKey { get; init; }
    public required string CertificateName { get; init; }
    public string? Vdom { get; init; }
    public bool UpdateManagementCert { get; init; } = true;
    public bool UpdateSslVpnCert { get; init; }
    public List<string>? SslVpnVdoms { get; init; }
    /// <summary>
    /// This list starts empty rather than null, unlike SslVpnVdoms, so callers can enumerate it
    /// directly.
    /// </summary>
    public List<FortiGateSelectedVip> SelectedVips { get; init; } = new();
    public int TimeoutSeconds { get; init; } = 60;

    /// <summary>
    /// An explicit non-empty list always wins, even when UpdateSslVpnCert is false: ["root","dmz"]
    /// is returned as given.
    /// </summary>
    public IReadOnlyList<string> ResolveSslVpnVdoms()
    {
        if (SslVpnVdoms is { Count: > 0 } vdoms)
            return vdoms;

        // With no list, the flag decides. If it is set, the result is a one-element list wrapping
        // Vdom. If it is not, the result is an empty array.
        return UpdateSslVpnCert
            ? new List<string> { Vdom! }
            : Array.Empty<string>();
    }
}
