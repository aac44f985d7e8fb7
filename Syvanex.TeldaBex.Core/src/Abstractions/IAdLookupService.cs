/*
 * Directory operations run against whichever AdDomain the caller passes in, so no connection or
 * domain state is kept between calls. Lookups resolve computers, users, UPNs and SIDs, and an
 * optional searchBaseDn narrows where they search. The placeholder computer lifecycle spans
 * several calls. CreateComputerObjectAsync comes first, and its Dn is then fed to
 * SetComputerObjectEnabledAsync and later to DeleteComputerObjectAsync. Expected misses come back
 * as values rather than exceptions: null from the SID finders and from FindByUpnAsync, and
 * GroupAddError in AdComputerProvisionResult.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAdLookupService
{
    /// <summary>
    /// Resolves a computer account from its fully qualified name. When searchBaseDn is given, it
    /// limits the search to that subtree.
    /// </summary>
    Task<AdPrincipalLookup> LookupComputerAsync(AdDomain domain, string fqdn, string? searchBaseDn = null, CancellationToken ct = default);
    /// <summary>
    /// The user counterpart of LookupComputerAsync. It takes an identity string in place of an FQDN
    /// and has the same optional search base.
    /// </summary>
    Task<AdPrincipalLookup> LookupUserAsync(AdDomain domain, string identity, string? searchBaseDn = null, CancellationToken ct = default);

    /// <summary>
    /// Create a disabled computer object under <paramref name="ouDn"/> if one with the same
    /// sAMAccountName doesn't already exist. Returns the resulting distinguished name (existing
    /// or newly created). Used by the publisher-device provisioning worker on
    /// PublicCertificate.SubjectPrincipalType == DeviceObject certs; lets the operator grant a
    /// certificate template's auto-enrol right to a deterministic SID in advance of the agent
    /// actually showing up in the wild.
    ///
    /// The created object is disabled — computer objects don't have passwords, so there's no way
    /// the agent can authenticate AS it. The point is just to pin a real SID that AD will accept
    /// when assigning auto-enrol rights. The app's ArmIssuingCasAsync flips Enabled state when the
    /// device's active-cert count transitions 0→N / N→0; this method's initial state is Disabled
    /// (i.e. SetComputerObjectEnabledAsync is called by the arming pass moments later).
    /// </summary>
    /// <param name="description">Optional sAMAccountName-context string written to the
    /// computer object's Description attribute in AD (e.g. "NPS-EAP:102" — the kind of entity
    /// the device represents and its source id).</param>
    /// <param name="addToGroupDn">Optional fully-qualified distinguished name of a security
    /// group to add the new computer object to as a member, in the same call. If the
    /// addition fails (group doesn't exist, access denied), creation still succeeds.</param>
    Task<AdComputerProvisionResult> CreateComputerObjectAsync(
        AdDomain domain, string ouDn, string samAccountName,
        string? description = null,
        string? addToGroupDn = null,
        string? userPrincipalName = null,
        CancellationToken ct = default);

    /// <summary>
    /// Resolve the SID for an existing computer object by sAMAccountName. The app records this SID
    /// up-front at provisioning time so a template-permission grant can be issued before the
    /// agent joins AD and gets its real workstation SID — the provisioned IssuedCertificate row
    /// holds the SID as the subject_principal_id even while the object is disabled.
    /// Returns null when no match is found (caller decides whether that's fatal).
    /// </summary>
    Task<string?> FindComputerSidAsync(
        AdDomain domain, string samAccountName,
        string? searchBaseDn = null, CancellationToken ct = default);

    /// <summary>
    /// Resolve a directory object by its userPrincipalName across the domain. Users AND
    /// computers are bindable AD accounts, so the lookup crosses objectClass user|computer.
    /// Returns null rather than throwing when nothing's found —
    /// Unlinked is a normal state, and UPNs aren't guaranteed unique across AD.
    /// </summary>
    Task<AdUpnMatch?> FindByUpnAsync(
        AdDomain domain, string userPrincipalName,
        string? searchBaseDn = null, CancellationToken ct = default);

    /// <summary>
    /// Delete a computer object that was created as a TeldaBex device provisioning placeholder
    /// (publisher-device-provisioning). Returns true when AD reports the delete succeeded OR
    /// the object was already absent.
    /// </summary>
    Task<bool> DeleteComputerObjectAsync(
        AdDomain domain, string objectDn, CancellationToken ct = default);

    /// <summary>
    /// Flip a TeldaBex device provisioning placeholder's userAccountControl ACCOUNTDISABLE
    /// bit in AD. Returns true when AD reports the modify succeeded OR the object was
    /// already in the requested state.
    /// </summary>
    Task<bool> SetComputerObjectEnabledAsync(
        AdDomain domain, string objectDn, bool enabled, CancellationToken ct = default);

    /// <summary>
    /// When parentDn is null, the implementation chooses where the listing of organizational units
    /// starts.
    /// </summary>
    Task<IReadOnlyList<AdOrganizationalUnit>> ListOrganizationalUnitsAsync(
        AdDomain domain, string? parentDn = null, CancellationToken ct = default);
    /// <summary>
    /// maxResults defaults to 200 and bounds how many computers come back. nameFilter and
    /// searchBaseDn are both optional narrowing inputs.
    /// </summary>
    Task<IReadOnlyList<AdComputer>> SearchComputersAsync(
        AdDomain domain, string? searchBaseDn = null, string? nameFilter = null,
        int maxResults = 200, CancellationToken ct = default);
    /// <summary>
    /// Resolve any directory object by its SID (member / group / computer — used
    /// to turn subject_principal_id into a friendly DisplayLabel in the UI).
    /// </summary>
    Task<AdDirectoryObject?> LookupBySidAsync(
        AdDomain domain, string sid, string? searchBaseDn = null, CancellationToken ct = default);

    /// <summary>
    /// Return the domain SID for the management domain.
    /// Used by DomainAdminSsoWorker to evaluate Owner rights (&lt;domainSID&gt;-512).
    /// </summary>
    Task<string?> GetDomainSidAsync(AdDomain domain, CancellationToken ct = default);

    /// <summary>
    /// Reports reachability as a tuple. Ok gives the outcome, and Message carries text describing
    /// it in either case.
    /// </summary>
    Task<(bool Ok, string? Message)> TestConnectionAsync(AdDomain domain, CancellationToken ct = default);
    /// <summary>
    /// This method is synchronous, unlike every directory call here, and returns the protected form
    /// of the given plaintext.
    /// </summary>
    string ProtectPassword(string plaintext);
}
