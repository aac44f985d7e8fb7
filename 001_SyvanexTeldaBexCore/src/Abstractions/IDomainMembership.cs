/*
 * A single synchronous query that classifies the host as domain-joined, in a workgroup, or
 * undetermined.
 */
namespace Syvanex.TeldaBex.Core.Abstractions;

public enum DomainMembershipState
{
    Joined,
    InWorkgroup,
    Unknown
}

/// <summary>
/// Reports whether this PRIMARY server's host machine is currently joined to an
/// Active Directory domain.
/// </summary>
public interface IDomainMembership
{
    DomainMembershipState Current();
}
