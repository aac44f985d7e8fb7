namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Deployment config for pushing a PEM certificate into the Windows machine store on a
/// host running Microsoft SQL Server. Authenticates over WinRM over HTTPS with
/// Negotiate credentials; the remote script imports the cert via <c>Import-PfxCertificate</c>
/// into the configured store/location. SQL Server is then granted SERVICE access to the
/// private key via ACL on the SQL engine service account (<c>NT SERVICE\MSSQL$&lt;Instance&gt;</c>),
/// so the SQL engine can negotiate TDS Force Encryption at the next restart.
/// </summary>
public sealed record SqlServerDeploymentConfig
{
    /// <summary>FQDN or IP of the SQL Server host.</summary>
    public required string Host { get; init; }

    /// <summary>WinRM HTTPS port (default 5986).</summary>
    public int WinRmPort { get; init; } = 5986;

    /// <summary>
    /// When true, skip TLS certificate validation when connecting to WinRM. Useful for internal
    /// hosts with private CA certs that are not trusted by the agent host.
    /// </summary>
    public bool IgnoreCertErrors { get; init; }

    /// <summary>Windows username used for WinRM Negotiate authentication.</summary>
    public required string Username { get; init; }

    /// <summary>Protected blob containing the Windows password bytes.</summary>
    public required string EncryptedPassword { get; init; }

    /// <summary>
    /// SQL Server instance name. Use <c>MSSQLSERVER</c> for the default instance, or the named
    /// instance identifier (e.g. <c>SQLEXPRESS</c>). The service principal authorised on the cert
    /// private key is derived from this value.
    /// </summary>
    public string InstanceName { get; init; } = "MSSQLSERVER";

    /// <summary>
    /// When true, after importing the cert and granting ACLs, the agent will set
    /// <c>HKLM\Software\Microsoft\MSSQLServer\SuperSocketNetLib\&lt;instance&gt;\ForceEncryption = 1</c>.
    /// Leaving this false installs the cert and grants access without enforcing encryption.
    /// </summary>
    public bool ForceEncryption { get; init; }

    /// <summary>Certificate store name, defaults to "My".</summary>
    public string StoreName { get; init; } = "My";

    /// <summary>Certificate store location, defaults to "LocalMachine".</summary>
    public string StoreLocation { get; init; } = "LocalMachine";
}
