using System.Security.Principal;
using Syvanex.TeldaBex.Core.Services;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Wire-safe Active Directory user or group principal, carrying the lookup
/// result together with its SID and UPN.
/// </summary>
/// <param name="Result">The underlying directory lookup result.</param>
/// <param name="ObjectSid">SID string (S-1-5-21-...-RID), or null.</param>
/// <param name="UserPrincipalName">UPN (e.g. user@corp.example), or null.</param>
public sealed record AdPrincipalLookup(
    AdLookupResult Result, string? ObjectSid = null, string? UserPrincipalName = null)
{
    /// <summary>Build from an <see cref="AdLookupResult"/> without SID or UPN.</summary>
    public static implicit operator AdPrincipalLookup(AdLookupResult result) => new(result);
}
