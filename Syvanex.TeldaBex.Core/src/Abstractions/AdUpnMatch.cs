namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Outcome of an AD UPN-match lookup. When a row is found all identifiers are populated;
/// when the lookup returns no match the record is null. <c>ObjectSid</c> is the NT identity
/// anchor; <c>DistinguishedName</c> is the X.500 path of the matched object.
/// </summary>
public sealed record AdUpnMatch(string ObjectSid, string UserPrincipalName, string DistinguishedName);
