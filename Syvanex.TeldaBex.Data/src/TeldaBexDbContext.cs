/*
 * Defines the Entity Framework Core context: one DbSet per stored entity, with the model built
 * from configuration classes in this assembly. A few settings and extension types are kept out of
 * the mapping. The constructor only forwards options, so the provider, connection string, retry
 * policy and warning settings all come from the registration in AddTeldaBexData. OnModelCreating
 * first removes the ignored types and then applies every entity configuration found in the
 * assembly.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data;

/// <summary>
/// Sealed and registered through AddDbContext, which gives it a scoped lifetime by default. Each
/// scope therefore gets its own instance and change tracker.
/// </summary>
public sealed class TeldaBexDbContext : DbContext
{
    public TeldaBexDbContext(DbContextOptions<TeldaBexDbContext> options)
        : base(options) { }

    /// <summary>
    /// EF Core assigns these sets when the context is constructed. Unless a configuration class
    /// maps a table explicitly, the table name comes from the property name, not the entity type
    /// name.
    /// </summary>
    public DbSet<CertificateAuthority>    CertificateAuthorities  { get; set; }
    public DbSet<CertificateTemplate>     CertificateTemplates    { get; set; }
    public DbSet<IssuedCertificate>       IssuedCertificates      { get; set; }
    public DbSet<EnrollmentRequest>       EnrollmentRequests      { get; set; }
    public DbSet<Device>                  Devices                 { get; set; }
    public DbSet<DeviceHeartbeat>         DeviceHeartbeats        { get; set; }
    public DbSet<AgentGroup>              AgentGroups             { get; set; }
    public DbSet<AgentGroupRule>          AgentGroupRules         { get; set; }
    public DbSet<RevocationRecord>        RevocationRecords       { get; set; }
    public DbSet<RevocationRule>          RevocationRules         { get; set; }
    public DbSet<RevocationRuleRun>       RevocationRuleRuns      { get; set; }
    public DbSet<PublicCertificate>       PublicCertificates      { get; set; }
    public DbSet<PrivateCertificate>      PrivateCertificates     { get; set; }
    public DbSet<DeploymentTarget>        DeploymentTargets       { get; set; }
    public DbSet<DeploymentCredential>    DeploymentCredentials   { get; set; }
    public DbSet<DeploymentRun>           DeploymentRuns          { get; set; }
    public DbSet<DeploymentTargetResult>      DeploymentTargetResults { get; set; }
    public DbSet<AgentRolloutJob>             AgentRolloutJobs        { get; set; }
    public DbSet<AgentRolloutJobHost>         AgentRolloutJobHosts    { get; set; }
    public DbSet<PowerShellScript>             PowerShellScripts       { get; set; }
    public DbSet<ScriptSigningRequest>         ScriptSigningRequests   { get; set; }
    public DbSet<ApiKey>                          ApiKeys                 { get; set; }
    /// <summary>
    /// The property is named AuditLog rather than after the entity AuditLogEntry. By convention its
    /// table is therefore AuditLog unless a configuration says otherwise.
    /// </summary>
    public DbSet<AuditLogEntry>           AuditLog                { get; set; }
    public DbSet<AlertConfig>             AlertConfigs            { get; set; }
    public DbSet<Notification>           Notifications           { get; set; }
    public DbSet<NotificationDelivery>   NotificationDeliveries  { get; set; }
    public DbSet<AdminUser>               AdminUsers              { get; set; }
    public DbSet<AdminUserPasskey>        AdminUserPasskeys       { get; set; }
    public DbSet<ScepEndpoint>            ScepEndpoints           { get; set; }
    public DbSet<EstEndpoint>             EstEndpoints            { get; set; }
    public DbSet<SsoProvider>             SsoProviders            { get; set; }
    public DbSet<ScepChallenge>           ScepChallenges          { get; set; }
    public DbSet<AgentInstallToken>       AgentInstallTokens      { get; set; }
    public DbSet<LicenseRecord>           LicenseRecords          { get; set; }
    public DbSet<EnrollmentApprovalRule>  EnrollmentApprovalRules { get; set; }
    public DbSet<EnrollmentApprovalRuleRun> EnrollmentApprovalRuleRuns { get; set; }
    public DbSet<AdDomain>               AdDomains              { get; set; }
    /// <summary>
    /// The property has the same name as its entity type SystemSettings. Inside this class, the
    /// name refers to the property.
    /// </summary>
    public DbSet<SystemSettings>          SystemSettings          { get; set; }
    public DbSet<BlockedIpAddress>        BlockedIpAddresses      { get; set; }
    public DbSet<PortalCsrRequest>        PortalCsrRequests       { get; set; }
    public DbSet<DnsProviderRecord>       DnsProviderRecords      { get; set; }
    public DbSet<AcmeAccount>             AcmeAccounts            { get; set; }
    public DbSet<AcmeOrder>              AcmeOrders              { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs before the custom steps so that the ignore rules and the assembly
        // configurations are applied on top of the default model building.
        base.OnModelCreating(modelBuilder);
        // These Ignore calls keep the listed types out of the model. Without them, EF Core could
        // find them by convention as properties of mapped entities and try to map them as entities
        // or owned types.
        modelBuilder.Ignore<CustomExtension>();
        modelBuilder.Ignore<MailSettings>();
        modelBuilder.Ignore<KestrelServerSettings>();
        modelBuilder.Ignore<CrlSettings>();
        modelBuilder.Ignore<SyslogSettings>();
        // Scans this assembly for IEntityTypeConfiguration implementations and applies each one.
        // Adding a configuration class to the assembly is enough for it to take effect; nothing
        // needs to be registered here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TeldaBexDbContext).Assembly);
    }
}
