/*
 * Holds the settings for installing a certificate straight into a Windows certificate store on a
 * remote host over WinRM, with an optional service to restart afterwards.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record WindowsCertStoreDeploymentConfig
{
    public required string Host { get; init; }
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; }
    public required string Username { get; init; }
    public required string EncryptedPassword { get; init; }

    /// <summary>Cert store name: Personal (My), Root, CA, etc.</summary>
    public string StoreName { get; init; } = "My";
    /// <summary>
    /// With StoreName "My", this targets the machine-wide Personal store.
    /// </summary>
    public string StoreLocation { get; init; } = "LocalMachine";
    public bool ExportablePrivateKey { get; init; } = true;

    /// <summary>Service to restart after install (optional, e.g. IIS/ADFS).</summary>
    public string? ServiceToRestart { get; init; }
}
