/*
 * Holds the stored settings for a log-analytics server target. These are connection and credential
 * fields for SSH or remote management, the install root, per-listener switches with optional
 * config, certificate and key paths and ports, and an optional admin login. The record is
 * immutable, and DeploymentConfigSerializer writes it to and reads it from JSON.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Deployment config for pushing a PEM certificate to a Splunk Enterprise server and
/// updating the corresponding <c>web.conf</c>/<c>server.conf</c> stanzas.
/// Supports the three Splunk surfaces with independent config/cert/key paths:
/// Splunk Web (port 8000), HEC (port 8088), and the management listener (port 8089).
/// </summary>
public sealed record SplunkServerDeploymentConfig
{
    public required string Host { get; init; }
    public int SshPort { get; init; } = 22;
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; }
    public required string Username { get; init; }
    /// <summary>
    /// Defaults to PrivateKey. Both encrypted credential fields are nullable and are left out of
    /// stored JSON when null, so a stored row may carry only one of them.
    /// </summary>
    public SshCredentialType CredentialType { get; init; } = SshCredentialType.PrivateKey;
    public string? EncryptedPassword { get; init; }
    public string? EncryptedPrivateKey { get; init; }
    public SplunkPlatform Platform { get; init; }
    public required string SplunkHome { get; init; }
    public bool DeployWeb { get; init; } = true;
    public bool DeployHec { get; init; } = true;
    public bool DeployManagementListener { get; init; }
    public string? WebConfigFile { get; init; }
    public string? WebServerCertPath { get; init; }
    public string? WebPrivKeyPath { get; init; }
    public int WebPort { get; init; } = 8000;
    public string? HecConfigFile { get; init; }
    public string? HecServerCertPath { get; init; }
    public string? HecPrivKeyPath { get; init; }
    public int HecPort { get; init; } = 8088;
    public string? MgmtServerCertPath { get; init; }
    public string? MgmtPrivKeyPath { get; init; }
    public int MgmtPort { get; init; } = 8089;
    /// <summary>
    /// The escaped backslash gives the single-backslash account name NT AUTHORITY\SYSTEM.
    /// </summary>
    public string WindowsServiceAccount { get; init; } = "NT AUTHORITY\\SYSTEM";
    public string? SplunkAdminUsername { get; init; }
    public string? EncryptedSplunkAdminPassword { get; init; }
}
