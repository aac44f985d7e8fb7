/*
 * Holds the WinRM connection, credentials, store and service name and port for a federation
 * server.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record AdfsDeploymentConfig
{
    public required string Host { get; init; }
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; }
    public required string Username { get; init; }
    public required string EncryptedPassword { get; init; }

    public string AdfsName { get; init; } = string.Empty;
    /// <summary>
    /// 443 is the standard HTTPS port.
    /// </summary>
    public int HttpsPort { get; init; } = 443;
    public string StoreName { get; init; } = "My";
    public string StoreLocation { get; init; } = "LocalMachine";
}
