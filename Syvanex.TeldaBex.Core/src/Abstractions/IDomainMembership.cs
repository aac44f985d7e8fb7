/*
 * A single synchronous query that reports whether the host is domain-joined, and to which domain.
 */
namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Reports whether this PRIMARY server's host machine is currently joined to an
/// Active Directory domain.
/// </summary>
public interface IDomainMembership
{
    DomainMembershipState Current();
}
