/*
 * Holds the connection and sync settings for one directory domain. These cover the LDAP host,
 * port, TLS choice, base and bind DNs, a protected bind password and a timeout, plus rules for
 * disabling, syncing and outage tolerance.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AdDomain
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    /// <summary>
    /// DomainName is an alias over Name, so reading or writing either one touches the same stored
    /// value.
    /// </summary>
    public string DomainName { get => Name; set => Name = value; }
    public required string LdapHost { get; set; }
    /// <summary>
    /// Port 389 is the default, and setting UseSsl does not change LdapPort, so the port has to be
    /// set separately.
    /// </summary>
    public int LdapPort { get; set; } = 389;
    public bool UseSsl { get; set; }
    public bool SkipTlsVerification { get; set; }
    public string BaseDn { get; set; } = string.Empty;
    public string? BindDn { get; set; }
    public string? BindPasswordProtected { get; set; }

    public int TimeoutSeconds { get; set; } = 10;

    public bool IsEnabled { get; set; } = true;
    public bool RevokeOnAdDisable { get; set; }
    public DateTime? LastSuccessfulAdContactAt { get; set; }
    public int AdSyncIntervalSeconds { get; set; } = 300;
    public bool SuspendCertsOnAdOutage { get; set; } = true;
    /// <summary>
    /// With the defaults, SuspendCertsOnAdOutage is on with a 24-hour tolerance, measured from the
    /// last successful contact time stored above.
    /// </summary>
    public int AdOutageToleranceHours { get; set; } = 24;

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
