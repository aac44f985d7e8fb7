using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Scep;

public sealed class ScepAdProvisioningService
{
    private readonly IAdLookupService _ad;
    private readonly IAdDomainRepository _domains;
    private readonly ICertificateRepository _certs;
    private readonly IScepEndpointRepository? _endpoints;
    private readonly ILogger<ScepAdProvisioningService> _logger;

    public ScepAdProvisioningService(IAdLookupService ad, IAdDomainRepository domains, ICertificateRepository certs, ILogger<ScepAdProvisioningService> logger, IScepEndpointRepository? endpoints = null)
    { _ad = ad; _domains = domains; _certs = certs; _logger = logger; _endpoints = endpoints; }

    /// <summary>Decide what to do for this request and return the SID to embed as the
    /// szOID_NTDS_OBJECTSID SAN. May create an AD object.</summary>
    public async Task<ScepProvisionResult> ProvisionAsync(ScepEndpoint ep, ParsedCsr csr, CancellationToken ct = default)
    {
        if (ep.AdProvisioningMode == ScepAdProvisioningMode.None)
            return ScepProvisionResult.None;

        if (ep.ProvisioningAdDomainId is not { } domainId)
            throw new ScepProvisioningException("AD provisioning is enabled but no AD domain is configured on this SCEP endpoint.");

        var domain = await _domains.GetByIdAsync(domainId, ct);
        if (domain is null || !domain.IsEnabled)
            throw new ScepProvisioningException("The AD domain configured for provisioning is missing or disabled.");

        return ep.AdProvisioningMode switch
        {
            ScepAdProvisioningMode.LookupOnly => await LookupAsync(ep, domain, csr, ct),
            ScepAdProvisioningMode.LookupByUpn => await LookupByUpnAsync(ep, domain, csr, ct),
            ScepAdProvisioningMode.Create => await CreateAsync(ep, domain, csr, ct),
            _ => ScepProvisionResult.None,
        };
    }

    /// <summary>
    /// Look-up-by-UPN mode: find the account by its <c>userPrincipalName</c> — the UPN presented
    /// in the CSR (an NT Principal Name the MDM template put there by user expansion, usually a UPN
    /// or URI SAN) — and issue against that account's SID. Required so a certificate can be tied to
    /// an existing human user; nothing is written to AD. The matched account's UPN is reported back
    /// for the <c>upn</c> claim.
    /// </summary>
    private async Task<ScepProvisionResult> LookupByUpnAsync(ScepEndpoint ep, AdDomain domain, ParsedCsr csr, CancellationToken ct)
    {
        var upn = UpnFromCsr(csr)
            ?? throw new ScepProvisioningException("Look-up-by-UPN provisioning needs a userPrincipalName from the CSR — " +
                "set the MDM certificate template's NT Principal Name (or a UPN/URI SAN) to the mapped account's UPN, e.g. user@domain " +
                "— but none was present.");

        var match = await _ad.FindByUpnAsync(domain, upn, ep.ProvisioningOuDn, ct);
        if (match is null)
            throw new ScepProvisioningException($"No AD user or computer object with userPrincipalName '{upn}' was found to map this certificate to. " +
                                                "In look-up-by-UPN mode the mapped account must already exist in Active Directory and carry that UPN.");

        var resolvedUpn = string.IsNullOrWhiteSpace(match.UserPrincipalName) ? upn : match.UserPrincipalName;
        _logger.LogInformation("SCEP endpoint '{Slug}': matched existing AD object '{Dn}' by upn '{Upn}' sid={Sid}.",
            ep.Slug, match.DistinguishedName, resolvedUpn, match.ObjectSid);
        // A human (UPN-mapped) certificate keeps the requester's own subject.
        return new ScepProvisionResult(match.ObjectSid, ObjectDn: null, DomainId: null, resolvedUpn, PreserveSubject: true);
    }

    // ------------------------------
    // Look-up
    // ------------------------------

    private async Task<ScepProvisionResult> LookupAsync(ScepEndpoint ep, AdDomain domain, ParsedCsr csr, CancellationToken ct)
    {
        var name = SamCandidateFromCsr(csr)
            ?? throw new ScepProvisioningException("Look-up provisioning needs a name from the CSR subject CN, but none was present.");

        var sid = await _ad.FindComputerSidAsync(domain, name, ep.ProvisioningOuDn, ct);

        if (sid is null)
            throw new ScepProvisioningException($"No AD computer object named '{name}' was found to map this certificate to. " +
                                                "In look-up mode the device must already exist in Active Directory.");

        _logger.LogInformation("SCEP endpoint '{Slug}': matched existing AD object '{Name}' sid={Sid}.", ep.Slug, name, sid);
        return new ScepProvisionResult(sid, ObjectDn: null, DomainId: null);
    }

    // ------------------------------
    // Create
    // ------------------------------

    private async Task<ScepProvisionResult> CreateAsync(ScepEndpoint ep, AdDomain domain, ParsedCsr csr, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ep.ProvisioningOuDn))
            throw new ScepProvisioningException("Create-mode provisioning needs a target OU, but none is configured.");

        if (ep.ProvisioningMaxObjects > 0)
        {
            var count = await _certs.CountActiveProvisionedObjectsAsync(domain.Id, ep.ProvisioningOuDn, ct);
            if (count >= ep.ProvisioningMaxObjects)
                throw new ScepProvisioningException($"This SCEP endpoint has reached its object cap ({ep.ProvisioningMaxObjects}). " +
                                                    "Raise the cap or revoke/expire unused certificates before issuing more.");
        }

        var description = BuildDescription(ep, csr);

        // Create, retrying with a fresh random name on a genuine name collision.
        for (var attempt = 1; attempt <= MaxNameAttempts; attempt++)
        {
            var name = ScepProvisioningName.Generate(ep.ProvisioningNamePrefix);
            var upn = BuildUserPrincipalName(name, domain);
            try
            {
                var result = await _ad.CreateComputerObjectAsync(
                    domain,
                    ep.ProvisioningOuDn,
                    name,
                    description,
                    ep.ProvisioningGroupDn,
                    userPrincipalName: upn,
                    ct);

                // The object exists, but a failed 'Add to group' is inconsistent with the
                // endpoint's own configuration, so the request is refused rather than issuing
                // a working certificate outside the configured group. Because the object was
                // only just created and is used for this one certificate, removing it is safe.
                //
                // This is typically a delegation gap rather than an AD flaw: writing a principal
                // into a group's 'member' attribute needs more than OU-scoped Create Computer.
                // The exception names the cause instead of leaving a bare 5xx.
                if (result.GroupAddError is { } groupError && ep.RequireGroupMembership)
                {
                    await RejectForGroupFailureAsync(ep, domain, result, groupError, ct);
                }

                _logger.LogInformation("SCEP endpoint '{Slug}': provisioned AD object '{Sam}' ({Dn}) sid={Sid} upn={Upn}.",
                    ep.Slug, result.SamAccountName, result.DistinguishedName, result.ObjectSid, result.UserPrincipalName ?? "<none>");
                return new ScepProvisionResult(result.ObjectSid, result.DistinguishedName, domain.Id, result.UserPrincipalName);
            }
            catch (AdNameCollisionException ex) when (attempt < MaxNameAttempts)
            {
                _logger.LogWarning("SCEP endpoint '{Slug}': generated name '{Name}' collided in AD ({Message}); retrying with another.", ep.Slug, name, ex.Message);
            }
            catch (ScepProvisioningException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ScepProvisioningException($"Could not create the AD computer object for this certificate: {ex.Message}", ex);
            }
        }

        throw new ScepProvisioningException("Exhausted retries generating a unique object name that is not already in AD.");
    }

    /// <summary>
    /// Tear down the object created for a request whose group add failed, then refuse
    /// the request.
    ///
    /// A rollback that fails is logged rather than swallowed: the object then persists
    /// with no certificate behind it and must be deleted by hand.
    /// </summary>
    private async Task RejectForGroupFailureAsync(ScepEndpoint ep, AdDomain domain,
        AdComputerProvisionResult result, string groupError, CancellationToken ct)
    {
        var removed = false;
        try
        {
            removed = await _ad.DeleteComputerObjectAsync(domain, result.DistinguishedName, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SCEP endpoint '{Slug}': could not roll back AD object '{Dn}' after a required group add failed.",
                ep.Slug, result.DistinguishedName);
        }

        if (!removed)
            _logger.LogError("SCEP endpoint '{Slug}': AD object '{Dn}' was left behind after a required group add failed. " +
                             "No certificate references it, so nothing will reap it — delete it by hand.",
                ep.Slug, result.DistinguishedName);

        var outcome = removed
            ? "The object created for this request has been removed."
            : $"⚠️ The object '{result.DistinguishedName}' could NOT be removed and must be deleted by hand.";

        throw new ScepProvisioningException(
            $"The AD object was created but could not be added to '{ep.ProvisioningGroupDn}': {groupError} " +
            "The usual cause is that delegating Create Computer on the OU does not cover writing the group's " +
            "'member' attribute, which is a separate object elsewhere in the directory — grant the bind account " +
            $"Write members on that group. {outcome}");
    }

    // ------------------------------
    // Lifecycle hooks (revoke / suspend / hold release)
    // ------------------------------

    /// <summary>
    /// Apply an access-state change to a certificate's provisioned AD object as soon as the
    /// surrounding operation completes.
    /// <para/>
    /// Returns <c>true</c> when nothing needed doing or it was applied. Returns <c>false</c>
    /// — leaving <see cref="IssuedCertificate.AdProvisionedObjectDisabled"/> untouched — when
    /// the domain is gone or the directory operation fails.
    /// </summary>
    public async Task<bool> TryApplyLifecycleNowAsync(IssuedCertificate cert, CancellationToken ct = default)
    {
        var dn = cert.AdProvisionedObjectDn;
        if (dn is null || cert.AdProvisionedDomainId is not { } domainId)
            return true; // no object to manage

        // An endpoint with provisioned-object cleanup turned off opts its certificates
        // out of AD lifecycle management entirely.
        if (cert.ScepEndpointId is { } endpointId && _endpoints is not null)
        {
            var endpoint = await _endpoints.GetByIdAsync(endpointId, ct);
            if (endpoint is not null && !endpoint.CleanUpProvisionedObjects)
                return true;
        }

        switch (cert.Status)
        {
            case CertificateStatus.Revoked:
                // Revocation deletes the object outright; suspension and hold release only
                // disable or re-enable it.
                if (!await DeleteOrphanAsync(domainId, dn, ct))
                    return false;
                cert.AdProvisionedObjectDn = null;
                cert.AdProvisionedDomainId = null;
                await _certs.UpdateAsync(cert, ct);
                _logger.LogInformation("Deleted AD object '{Dn}' immediately on revocation of certificate {Serial}.", dn, cert.SerialNumber);
                return true;

            case CertificateStatus.Suspended:
                if (!cert.AdProvisionedObjectDisabled)
                {
                    if (!await SetObjectEnabledAsync(domainId, dn, enabled: false, ct))
                        return false;
                    cert.AdProvisionedObjectDisabled = true;
                    await _certs.UpdateAsync(cert, ct);
                    _logger.LogInformation("Disabled AD object '{Dn}' immediately on suspension of certificate {Serial}.", dn, cert.SerialNumber);
                    return true;
                }
                break;

            case CertificateStatus.Active:
                if (cert.AdProvisionedObjectDisabled)
                {
                    if (!await SetObjectEnabledAsync(domainId, dn, enabled: true, ct))
                        return false;
                    cert.AdProvisionedObjectDisabled = false;
                    await _certs.UpdateAsync(cert, ct);
                    _logger.LogInformation("Re-enabled AD object '{Dn}' immediately on the hold being lifted for certificate {Serial}.", dn, cert.SerialNumber);
                    return true;
                }
                break;
        }

        return true;
    }

    /// <summary>Disable or enable an already-provisioned AD object when its certificate is
    /// suspended or released from hold. Returns <c>false</c> when the domain is gone or
    /// the directory operation fails, so the caller can leave <c>AdProvisionedObjectDisabled</c>
    /// untouched.</summary>
    public async Task<bool> SetObjectEnabledAsync(Guid domainId, string objectDn, bool enabled, CancellationToken ct = default)
    {
        var domain = await _domains.GetByIdAsync(domainId, ct);
        if (domain is null)
        {
            _logger.LogWarning("Cannot set enabled={Enabled} on AD object '{Dn}': domain {Domain} is gone.", enabled, objectDn, domainId);
            return false;
        }
        return await _ad.SetComputerObjectEnabledAsync(domain, objectDn, enabled, ct);
    }

    /// <summary>Delete a provisioned AD object. Returns <c>false</c> (and logs) when the domain
    /// is gone, or the directory operation's result otherwise.</summary>
    public async Task<bool> DeleteOrphanAsync(Guid domainId, string objectDn, CancellationToken ct = default)
    {
        var domain = await _domains.GetByIdAsync(domainId, ct);
        if (domain is null)
        {
            _logger.LogWarning("Cannot delete AD object '{Dn}': domain {Domain} is gone.", objectDn, domainId);
            return false;
        }
        return await _ad.DeleteComputerObjectAsync(domain, objectDn, ct);
    }

    // ------------------------------
    // Helpers
    // ------------------------------

    /// <summary>
    /// The userPrincipalName to stamp on a created object: the account name without a trailing
    /// '$', at the DNS suffix derived from the domain's base DN. Null when either part is missing.
    /// </summary>
    internal static string? BuildUserPrincipalName(string samAccountName, AdDomain domain)
    {
        var sam = samAccountName?.TrimEnd('$');
        if (string.IsNullOrWhiteSpace(sam)) return null;
        var suffix = DnsSuffixFromBaseDn(domain.BaseDn);
        return string.IsNullOrWhiteSpace(suffix) ? null : $"{sam}@{suffix}";
    }

    /// <summary>DNS suffix from the DC= components of a base DN, e.g. "DC=corp,DC=example" → "corp.example".</summary>
    internal static string? DnsSuffixFromBaseDn(string baseDn)
    {
        if (string.IsNullOrWhiteSpace(baseDn)) return null;
        var labels = baseDn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                           .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                           .Select(p => p[3..].Trim())
                           .Where(v => !string.IsNullOrWhiteSpace(v))
                           .ToList();
        return labels.Count > 0 ? string.Join('.', labels) : null;
    }

    /// <summary>Extract the CN value from an RFC 4514 Subject DN, or null if absent.</summary>
    internal static string? ExtractCn(string? subjectDn)
    {
        if (string.IsNullOrWhiteSpace(subjectDn)) return null;
        foreach (var rdn in subjectDn.Split(new[] { ',', '+' }))
        {
            var trimmed = rdn.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                var value = trimmed[3..].Trim();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }
        return null;
    }

    /// <summary>Candidate NetBIOS name derived from the CSR subject CN (strips a trailing $ and any DNS suffix).</summary>
    internal static string? SamCandidateFromCsr(ParsedCsr csr)
    {
        var cn = ExtractCn(csr.SubjectDn);
        if (string.IsNullOrWhiteSpace(cn)) return null;
        var firstLabel = cn.Split('.')[0].TrimEnd('$');
        return firstLabel;
    }

    /// <summary>The requester UPN for look-up-by-UPN provisioning — the first userPrincipalName SAN in the CSR,
    /// else the first rfc822Name / URI SAN naming one (the MDM's NT Principal Name lands on these), trimmed.</summary>
    internal static string? UpnFromCsr(ParsedCsr csr)
    {
        var sans = csr.SubjectAlternativeNames;
        var upn = sans.FirstOrDefault(s => s.Type == SanType.Upn && !string.IsNullOrWhiteSpace(s.Value))?.Value;
        if (!string.IsNullOrWhiteSpace(upn)) return upn.Trim();

        return sans.Where(s => s.Type is SanType.Uri or SanType.Rfc822Name && s.Value?.Contains('@') == true)
                   .Select(s => s.Value!.Trim())
                   .FirstOrDefault();
    }

    /// <summary>Build an AD description / on-prem attribute value, bounded to 1024 chars (LDAP limit).</summary>
    // Describes the provisioned computer object with the endpoint and the device's subject DN,
    // so an admin can tell what a generated object maps to.
    internal static string BuildDescription(ScepEndpoint ep, ParsedCsr csr)
    {
        const int LdapAttributeMaxLength = 1024;
        var subject = string.IsNullOrWhiteSpace(csr.SubjectDn) ? "(no subject)" : csr.SubjectDn.Trim();
        var full = $"TeldaBex SCEP '{ep.Slug}' — device subject '{subject}' " +
                   $"(provisioned {DateTime.UtcNow:yyyy-MM-dd'T'HH:mm'Z'})";
        return full.Length > LdapAttributeMaxLength ? full[..LdapAttributeMaxLength] : full;
    }

    internal const int MaxDescriptionLength = 1024;
    internal const int MaxNameAttempts = 3;
}

/// <summary>Outcome of provisioning for one request.</summary>
public sealed record ScepProvisionResult(
    string? ObjectSid,
    string? ObjectDn,
    Guid? DomainId,
    string? UserPrincipalName = null,
    bool PreserveSubject = false)
{
    public static readonly ScepProvisionResult None = new(null, null, null);
}

/// <summary>Thrown when AD provisioning cannot proceed for this request (e.g. look-up failed).</summary>
public sealed class ScepProvisioningException : Exception
{
    public ScepProvisioningException(string message) : base(message) { }
    public ScepProvisioningException(string message, Exception inner) : base(message, inner) { }
}
