using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to an RD Connection Broker server via Set-RDCertificate over WinRM.
/// Adds the CA chain to LocalMachine\Root and LocalMachine\CA first so the certificate
/// chains to trust.
///
/// Roles: RDRedirector (session redirection) and RDPublishing (RemoteApp publishing).
/// See <see cref="RdsCertificateExecutorBase"/> for the shared WinRM logic.
/// </summary>
internal sealed class RdConnectionBrokerExecutor : RdsCertificateExecutorBase
{
    /// <summary>Creates a new RD Connection Broker deployment executor.</summary>
    public RdConnectionBrokerExecutor(IDataProtectionProvider dp, ILogger<RdConnectionBrokerExecutor> logger)
        : base(dp, logger) { }

    /// <inheritdoc />
    public override DeploymentTargetType TargetType => DeploymentTargetType.RdConnectionBroker;

    /// <inheritdoc />
    protected override IReadOnlyList<string> RdsRoles => ["RDRedirector", "RDPublishing"];

    /// <inheritdoc />
    protected override string RoleLabel => "RD Connection Broker";
}
