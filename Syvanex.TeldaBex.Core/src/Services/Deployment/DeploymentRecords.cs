using System;

namespace Syvanex.TeldaBex.Core.Services.Deployment
{
    /// <summary>
    /// Certificate material handed to a deployment target executor: the PEM
    /// forms, the PFX bundle with its password, and identifying metadata.
    /// </summary>
    public sealed record CertMaterial(
        string CertPem,
        string ChainPem,
        string FullChainPem,
        string KeyPem,
        byte[] PfxBytes,
        string PfxPassword,
        string Thumbprint,
        string CommonName,
        DateTime NotAfter);

    /// <summary>
    /// Outcome of a deployment target executor step, with an optional error
    /// message and optional notes.
    /// </summary>
    public sealed record ExecutorResult(
        bool Succeeded,
        string? ErrorMessage = null,
        string? Notes = null);

    /// <summary>A single IIS site binding.</summary>
    public sealed record IisBindingInfo(
        string Site,
        string Protocol,
        string Ip,
        int Port,
        string HostHeader);

    /// <summary>
    /// Summary of one Splunk TLS surface: the config file it is read from,
    /// whether SSL is on, the port, the configured certificate and key paths,
    /// and the paths a deployment would write to.
    /// </summary>
    public sealed record SplunkSurfaceSummary(
        string ConfigFile,
        bool? SslOn,
        int? Port,
        string ServerCertPath,
        string PrivKeyPath,
        bool CertPathConfigured,
        string? SourceFile = null,
        bool OperatorSet = false,
        string? DeployCertPath = null,
        string? DeployKeyPath = null,
        bool DeployAdoptsExistingPath = false);
}
