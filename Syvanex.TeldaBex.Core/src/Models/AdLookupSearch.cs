using System.Security.Principal;
using Syvanex.TeldaBex.Core.Services;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>Organizational Unit visible in the AD container tree.</summary>
/// <param name="Name">Display name of the OU segment (last path component).</param>
/// <param name="DistinguishedName">Full DN e.g. OU=Finance,DC=corp,DC=example.</param>
public sealed record AdOrganizationalUnit(string Name, string DistinguishedName);

/// <summary>Computer account returned from an AD OU scan.</summary>
/// <param name="Name">CN / sAMAccountName of the computer.</param>
/// <param name="DnsHostName">Fully-qualified DNS host name, or null when none is set.</param>
/// <param name="DistinguishedName">Full DN.</param>
/// <param name="OperatingSystem">OS string from the computer attribute, or null.</param>
/// <param name="Enabled">True when the account is enabled.</param>
public sealed record AdComputer(
    string Name, string? DnsHostName, string DistinguishedName,
    string? OperatingSystem, bool Enabled);
