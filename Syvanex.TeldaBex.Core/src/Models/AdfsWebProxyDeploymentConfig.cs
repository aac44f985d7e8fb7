/*
 * Holds the WinRM connection, credentials and target store for a federation web proxy. Unlike the
 * federation server settings, it has no service name or port.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record AdfsWebProxyDeploymentConfig
{
    public required string Host { get; init; }
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; }
    public required string Username { get; init; }
    public required string EncryptedPassword { get; init; }
    public string StoreName { get; init; } = "My";
    public string StoreLocation { get; init; } = "LocalMachine";
}
