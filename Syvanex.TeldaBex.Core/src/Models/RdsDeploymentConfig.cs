/*
 * Immutable settings for one remote desktop deployment target: initializers must supply host,
 * username and password, and the other fields take defaults.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record RdsDeploymentConfig
{
    public required string Host { get; init; }
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; } = false;
    public required string Username { get; init; }
    public required string EncryptedPassword { get; init; }
    /// <summary>
    /// Null unless set.
    /// </summary>
    public string ConnectionBroker { get; init; }
    public string StoreName { get; init; } = "My";
    public string StoreLocation { get; init; } = "LocalMachine";
}
