/*
 * Immutable settings for one session host target, with the same fields as the deployment record
 * but a TLS flag in place of a broker name.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record RdSessionHostDeploymentConfig
{
    public required string Host { get; init; }
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; } = false;
    public required string Username { get; init; }
    public required string EncryptedPassword { get; init; }
    /// <summary>
    /// False unless set.
    /// </summary>
    public bool RequireTls { get; init; }
    public string StoreName { get; init; } = "My";
    public string StoreLocation { get; init; } = "LocalMachine";
}
