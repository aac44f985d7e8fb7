/*
 * Mapping helpers build anonymous objects that the JSON serializer turns into console responses,
 * and they call ToString on every enum so clients see names rather than numbers. The validation
 * guards return an IResult problem (400 or 409) when the input must be refused, or null when the
 * caller may go on, so callers test for null before acting. FindNonAgentUsesAsync and
 * AdLinkConflict work as a pair: the first collects the conflicting uses as labels, and the second
 * folds them into one message. ReconcileAdDisableRuleAsync relies on RuleTargetsDomain to find the
 * one revocation rule that belongs to a domain.
 */
using System.Text.Json;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Crypto;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Ad;
using Syvanex.TeldaBex.Core.Services.Background;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Web.Infrastructure;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// serverBaseUrl and agentBaseUrl are built by the same call on the same inputs, so they always
    /// hold the same value.
    /// </summary>
    private static object MapSystemSettings(SystemSettings s) => new
    {
        serverUrl = ServerUrlBuilder.NormalizeFqdn(s.ServerUrl),
        serverBaseUrl = ServerUrlBuilder.BuildHttpsBase(s.ServerUrl, s.ServerSettings),
        timeZoneId = s.TimeZoneId,
        dateLocale = s.DateLocale,
        dateFormat = s.DateFormat,
        timeFormat = s.TimeFormat,
        detectedRegion = RegionDefaults.Detect(),
        agentBaseUrl = ServerUrlBuilder.BuildHttpsBase(s.ServerUrl, s.ServerSettings),
        auditLogRetentionDays = s.AuditLogRetentionDays,
        logFileRetentionDays = s.LogFileRetentionDays,
        sessionTimeoutMinutes = s.SessionTimeoutMinutes,
        revokedCertRetentionDays = s.RevokedCertRetentionDays,
        logLevel = s.LogLevel,
        siteId = s.SiteId,
        enrolmentTokenExpiresAt = s.EnrolmentTokenExpiresAt,
        enrolmentTokenGeneratedAt = s.EnrolmentTokenGeneratedAt,
        enrolmentTokenIsExpired = s.EnrolmentTokenExpiresAt < DateTime.UtcNow,
        updatedAt = s.UpdatedAt,
        updatedBy = s.UpdatedBy,
        mfaRequired = s.MfaRequired,
        mfaLocalAccountsOnly = s.MfaLocalAccountsOnly,
        mfaTrustBrowserEnabled = s.MfaTrustBrowserEnabled,
        deviceCleanupEnabled = s.DeviceCleanupEnabled,
        deviceCleanupInactiveDays = s.DeviceCleanupInactiveDays,
        enforceHostHeaderPinning = s.EnforceHostHeaderPinning
    };

    /// <summary>
    /// EventType and Severity are sent as enum names, so renaming an enum member changes the JSON
    /// the console receives.
    /// </summary>
    private static object MapNotification(Notification n) => new
    {
        id = n.Id,
        eventType = n.EventType.ToString(),
        severity = n.Severity.ToString(),
        title = n.Title,
        message = n.Message,
        relatedResourceId = n.RelatedResourceId,
        relatedResourceType = n.RelatedResourceType,
        isRead = n.IsRead,
        createdAt = n.CreatedAt,
        readAt = n.ReadAt
    };

    /// <summary>
    /// Parses the PEM every time it is called; a caller mapping many certificates with identities
    /// already read should use MapCertWith instead.
    /// </summary>
    private static object MapCert(IssuedCertificate c)
    {
        var identity = CertificateIdentityReader.Read(c.CertificatePem);
        return MapCertWith(c, identity);
    }

    // Reuses an already-parsed identity so a caller doesn't parse each PEM twice.
    private static object MapCertWith(IssuedCertificate c, CertificateIdentityReader.Identity identity) => new
    {
        upns = identity.Upns,
        adSid = identity.Sid,
        id = c.Id,
        subjectDn = c.SubjectDn,
        serialNumber = c.SerialNumber,
        thumbprint = c.Thumbprint,
        status = c.Status.ToString(),
        keyAlgorithm = c.KeyAlgorithm.ToString(),
        notBefore = c.NotBefore,
        notAfter = c.NotAfter,
        revokedAt = c.RevokedAt,
        revocationReason = c.RevocationReason?.ToString(),
        templateId = c.TemplateId,
        templateName = c.Template?.Name,
        caId = c.CertificateAuthorityId,
        caName = c.CertificateAuthority?.Name,
        issuedTo = c.UserPrincipalName ?? c.MachineFqdn,
        issuedAt = c.IssuedAt,
        issuedVia = c.IssuedVia.ToString()
    };

    /// <summary>
    /// This is the basic device view; MapAgentDevice adds agent fields and the derived status on
    /// top of it.
    /// </summary>
    private static object MapDevice(Device d) => new
    {
        id = d.Id,
        fqdn = d.Fqdn,
        platform = d.Platform,
        osVersion = d.OsVersion,
        ipAddress = d.LastIpAddress,
        isActive = d.IsActive,
        isDecommissioned = d.IsDecommissioned,
        decommissionedAt = d.DecommissionedAt,
        registeredAt = d.RegisteredAt
    };

    // The derived agent status: devices pending delete, disabled or pending
    // re-enrolment keep their stored value; any other device is shown as online
    // while it has been heard from within DeviceStatusRules.OnlineWindow, else offline.
    private static AgentStatus DeriveAgentStatus(Device d)
    {
        // These three states are terminal or in-progress states set on purpose, so a fresh or
        // stale heartbeat must not override them.
        var stored = d.AgentStatus;
        if (stored is AgentStatus.PendingDelete or AgentStatus.Disabled or AgentStatus.PendingReenroll)
        {
            // Returns the stored value unchanged, the same as stored.
            return d.AgentStatus;
        }

        // The comparison is inclusive: a heartbeat exactly OnlineWindow ago still counts as heard.
        // A device that has never sent a heartbeat (null) is always Offline.
        var heard = d.LastHeartbeatAt.HasValue
            && DateTime.UtcNow - d.LastHeartbeatAt.Value <= DeviceStatusRules.OnlineWindow;
        return heard ? AgentStatus.Online : AgentStatus.Offline;
    }

    // Agent-registry view of a device (the console drill-down).
    private static object MapAgentDevice(Device d) => new
    {
        id = d.Id,
        fqdn = d.Fqdn,
        platform = d.Platform,
        osVersion = d.OsVersion,
        ipAddress = d.LastIpAddress,
        agentVersion = d.AgentVersion,
        agentStatus = DeriveAgentStatus(d).ToString(),
        lastHeartbeatAt = d.LastHeartbeatAt,
        lastEnrollmentAt = d.LastEnrollmentAt,
        activeCertCount = d.ActiveCertificateCount,
        isActive = d.IsActive,
        isDecommissioned = d.IsDecommissioned,
        decommissionedAt = d.DecommissionedAt,
        pendingCommand = d.PendingCommand.ToString(),
        domain = d.Domain,
        registeredAt = d.RegisteredAt,
        groupId = d.GroupId,
        groupName = d.Group?.Name,
        groupAssignmentMode = d.GroupAssignmentMode.ToString()
    };

    /// <summary>
    /// Collapses null, empty and whitespace-only input to null and trims anything else, so "  x "
    /// becomes "x" and "   " becomes null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Admin-console view of an agent group and its ordered criteria.
    private static object MapAgentGroup(AgentGroup g) => new
    {
        id = g.Id,
        name = g.Name,
        description = g.Description,
        machineTemplateId = g.MachineTemplateId,
        userTemplateId = g.UserTemplateId,
        priority = g.Priority,
        enrollmentEnabled = g.EnrollmentEnabled,
        enableWinRmHttps = g.EnableWinRmHttps,
        macProfileEnabled = g.MacProfileEnabled,
        macProfileSsid = g.MacProfileSsid,
        macProfileEncryptionType = g.MacProfileEncryptionType,
        macProfileTrustedServerNames = g.MacProfileTrustedServerNames,
        macProfileAutoJoin = g.MacProfileAutoJoin,
        macProfileHiddenNetwork = g.MacProfileHiddenNetwork,
        macProfileExtraCaIds = g.MacProfileExtraCaIds,
        macProfileExtraCaPems = g.MacProfileExtraCaPems,
        macProfileAuthMode = g.MacProfileAuthMode,
        macProfileDisableMacRandomization = g.MacProfileDisableMacRandomization,
        createdAt = g.CreatedAt,
        updatedAt = g.UpdatedAt,
        rules = g.Rules
            .OrderBy(r => r.SortOrder)
            .Select(r => new
            {
                id = r.Id,
                field = r.Field.ToString(),
                @operator = r.Operator.ToString(),
                value = r.Value,
                combineWith = r.CombineWith.ToString(),
                sortOrder = r.SortOrder
            })
            .ToList()
    };

    // optional scriptSigningRequestId: set when the CSR was bound to a script
    private static object MapEnrollment(EnrollmentRequest r,
        Guid? scriptSigningRequestId = null) => new
    {
        id = r.Id,
        templateId = r.TemplateId,
        status = r.Status.ToString(),
        protocol = r.Protocol.ToString(),
        requestedBy = r.RequestedBy,
        requestedAt = r.RequestedAt,
        reviewedAt = r.ReviewedAt,
        reviewedBy = r.ReviewedBy,
        reviewComment = r.ReviewComment,
        csrPem = r.CsrPem,
        templateName = r.Template?.Name,
        scriptSigningRequestId,
        isScriptSigning = scriptSigningRequestId.HasValue
    };

    /// <summary>
    /// The CRL, delta-CRL and OCSP URLs come from BouncyCastleCaEngine for this CA rather than from
    /// stored columns, so the console shows the same addresses the engine writes into issued
    /// certificates.
    /// </summary>
    private static object MapCa(CertificateAuthority ca)
    {
        var revocationUrls = BouncyCastleCaEngine.GetIssuedCertRevocationUrls(ca);
        return new
        {
            id = ca.Id,
            name = ca.Name,
            caType = ca.CaType.ToString(),
            parentCaId = ca.ParentCaId,
            subjectDn = ca.SubjectDn,
            serialNumber = ca.SerialNumber,
            thumbprint = ca.Thumbprint,
            keyAlgorithm = ca.KeyAlgorithm.ToString(),
            baseUrl = ca.BaseUrl,
            notBefore = ca.NotBefore,
            notAfter = ca.NotAfter,
            createdAt = ca.CreatedAt,
            lastCrlGeneratedAt = ca.LastCrlGeneratedAt,
            lastDeltaCrlGeneratedAt = ca.LastDeltaCrlGeneratedAt,
            crlNumber = ca.CrlNumber,
            deltaCrlNumber = ca.DeltaCrlNumber,
            crlValidityHours = ca.CrlValidityHours,
            deltaCrlValidityHours = ca.DeltaCrlValidityHours,
            crlUrl = revocationUrls.FullCrlUrl,
            deltaCrlUrl = revocationUrls.DeltaCrlUrl,
            ocspUrl = revocationUrls.OcspUrl,
            isActive = ca.IsActive,
            isSystemDefault = ca.IsSystemDefault,
            isAgentIdentityCa = ca.IsAgentIdentityCa,
            certificatePem = ca.CertificatePem
        };
    }

    // Guard for enrolment paths: AD-linked-identity templates issue only to
    // Syvanex TeldaBex agents. Returns a 400 problem result when the template is
    // AD-linked, or null when the template may be enrolled externally.
    internal static IResult RefuseAdLinkedTemplate(
        CertificateTemplate? template, string surface) =>
        AdLinkedIdentityResolver.IsAdLinked(template)
            ? Results.Problem(
                $"Template '{template!.Name}' is linked to Active Directory and issues only to Syvanex " +
                $"TeldaBex agents, so it cannot be used for {surface}. Choose a template that is not " +
                $"linked to Active Directory.",
                statusCode: 400)
            : null;

    // Every place a template is configured for issuance to something other than
    // a Syvanex TeldaBex agent: EST and SCEP endpoints, Private Certs and the
    // self-service portal.
    public static async Task<List<string>> FindNonAgentUsesAsync(
        Guid templateId, CertificateTemplate? template, IServiceProvider sp, CancellationToken ct)
    {
        // Each source below is loaded in full and filtered in memory, and labels are added in a
        // fixed order: EST, SCEP, Private Certs, then self-service. An empty result means the
        // template has no non-agent uses.
        var uses = new List<string>();

        // Repositories are resolved from the passed provider on each call, so the provider must
        // have them registered or GetRequiredService throws.
        var estRepo = sp.GetRequiredService<IEstEndpointRepository>();
        foreach (var ep in await estRepo.GetAllAsync(ct))
        {
            if (ep.TemplateId == templateId)
            {
                uses.Add($"EST endpoint '{ep.Name}'");
            }
        }

        var scepRepo = sp.GetRequiredService<IScepEndpointRepository>();
        foreach (var ep in await scepRepo.GetAllAsync(ct))
        {
            if (ep.TemplateId == templateId)
            {
                uses.Add($"SCEP endpoint '{ep.Name}'");
            }
        }

        var certRepo = sp.GetRequiredService<IPrivateCertificateRepository>();
        foreach (var c in await certRepo.GetAllAsync(ct))
        {
            if (c.TemplateId == templateId)
            {
                uses.Add($"Private Cert '{c.Name}'");
            }
        }

        // When template is null only the endpoint and Private Cert checks run, because the
        // self-service flag cannot be read.
        if (template?.AvailableSelfService == true)
        {
            uses.Add("the self-service portal (template is available for self-service)");
        }

        return uses;
    }

    /// <summary>
    /// Uses 409 because the request is valid in form but clashes with existing configuration. For
    /// example, uses of "EST endpoint 'a'" and "SCEP endpoint 'b'" are joined as "EST endpoint 'a',
    /// SCEP endpoint 'b'".
    /// </summary>
    private static IResult AdLinkConflict(string templateName, IEnumerable<string> uses) =>
        Results.Problem(
            $"Template '{templateName}' cannot be linked to Active Directory while it is used by: " +
            $"{string.Join(", ", uses)}. AD-linked templates issue only to agents. Move those to " +
            $"another template first.",
            statusCode: 409);

    // AD linkage means accepting Kerberos tickets for machine/user principals,
    // which only works when the server is domain-joined.
    // Refuses any change that enables linkage while the server is on
    // a non-joined host -- clearing the linkage (requestedDomainId null/empty)
    // is always allowed. storedDomainId is the value already in the database
    // (null if there is none): only a NEW link, i.e. requestedDomainId
    // differing from it, is refused -- keeping linkage unchanged is never
    // blocked (e.g. updating a template's other fields while it stays linked).
    private static IResult? RefuseAdLinkageOnNonJoinedServer(
        Guid? requestedDomainId, IDomainMembership membership, Guid? storedDomainId = null)
    {
        // Guid.Empty is treated like null, as a clear. Because of short-circuit evaluation,
        // membership.Current() is only queried when a genuinely new link is requested. For
        // example, stored X and requested X passes, while stored null and requested X on a
        // workgroup host is refused.
        if (requestedDomainId is not null && requestedDomainId != Guid.Empty &&
            requestedDomainId != storedDomainId && !membership.Current().IsJoined)
        {
            return Results.Problem(
                "Active Directory linkage requires the TeldaBex server to be domain-joined, because " +
                "authenticating a machine or user principal means accepting a Kerberos ticket, which " +
                "needs this server's own computer account. LDAP-based features (AD domains, SCEP AD " +
                "provisioning, disabled-account revocation) are unaffected and continue to work on a " +
                "workgroup server.",
                statusCode: 400);
        }

        // Null tells the caller to continue with the save.
        return null;
    }

    /// <summary>
    /// allowedSanTypes is projected item by item so each SAN type goes out as its enum name;
    /// issuingCaName is null when the IssuingCa navigation is not populated.
    /// </summary>
    private static object MapTemplate(CertificateTemplate t) => new
    {
        id = t.Id,
        name = t.Name,
        description = t.Description,
        keyAlgorithm = t.KeyAlgorithm.ToString(),
        minimumKeySizeBits = t.MinimumKeySizeBits,
        keyUsage = t.KeyUsage.ToString(),
        extendedKeyUsageOids = t.ExtendedKeyUsageOids,
        allowedSanTypes = t.AllowedSanTypes.Select(s => s.ToString()).ToList(),
        subjectMapping = t.SubjectMapping.ToString(),
        subjectMappingSourceField = t.SubjectMappingSourceField,
        subjectMappingExpression = t.SubjectMappingExpression,
        autoEnrollEnabled = t.AutoEnrollEnabled,
        validityDays = t.ValidityDays,
        renewalThresholdDays = t.RenewalThresholdDays,
        validityWarningThresholdDays = t.ValidityWarningThresholdDays,
        requiresApproval = t.RequiresApproval,
        validationAdDomainId = t.ValidationAdDomainId,
        availableSelfService = t.AvailableSelfService,
        selfServiceSubjectMode = t.SelfServiceSubjectMode.ToString(),
        issuingCaId = t.IssuingCaId,
        issuingCaName = t.IssuingCa?.Name,
        isBuiltIn = t.IsBuiltIn,
        isActive = t.IsActive,
        createdAt = t.CreatedAt,
        updatedAt = t.UpdatedAt
    };

    // Shape check for an approval rule's optional template / issuing-CA
    // references: an unknown template, an internal built-in template
    // (BuiltInTemplates.IsInternal), an unknown CA or the agent-identity CA is
    // refused rather than silently persisted. Also regex-compiles
    // FqdnPattern / SubjectPattern up front, so an invalid pattern
    // (e.g. a wildcard-glob "*.corp.example.com") is rejected when saved.
    internal static async Task<IResult?> ValidateApprovalRuleInputAsync(
        Guid? templateId, Guid? issuingCaId,
        string? fqdnPattern, string? subjectPattern,
        ITemplateRepository templates, ICaRepository cas, CancellationToken ct)
    {
        // The internal-template test runs before the repository lookup, so internal IDs are
        // refused without a database call. A null or Guid.Empty templateId means "any template"
        // and is not checked.
        if (templateId.HasValue && templateId.Value != Guid.Empty &&
            (BuiltInTemplates.IsInternal(templateId.Value) ||
             await templates.GetByIdAsync(templateId.Value, ct) is null))
        {
            // Internal built-in templates get the same "does not exist" message as unknown IDs, so
            // they are not revealed as valid choices.
            return Results.Problem($"Template {templateId} does not exist.", statusCode: 400);
        }

        // As with templates, a null or Guid.Empty CA ID is treated as absent and passes.
        if (issuingCaId.HasValue && issuingCaId.Value != Guid.Empty)
        {
            // strict lookup (no fallback): a stale/unknown ref or the
            // agent-identity CA must be refused loudly here.
            var ca = await cas.GetByIdAsync(issuingCaId.Value, ct);
            // The agent-identity CA is refused with the same wording as a missing CA, which keeps
            // approval rules from targeting it.
            if (ca is null || ca.IsAgentIdentityCa)
            {
                return Results.Problem($"Certificate authority {issuingCaId} does not exist.", statusCode: 400);
            }
        }

        // FQDN is checked before Subject, and the first invalid pattern returns at once, so only
        // one error is reported per request.
        foreach (var (label, pattern) in new[]
        {
            ("FQDN pattern", fqdnPattern),
            ("Subject pattern", subjectPattern)
        })
        {
            // Null, empty and whitespace-only patterns mean "no condition" and are never compiled.
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            // Compiles with the same options and one-second match timeout as matching, so a
            // pattern that passes here also parses at evaluation time. The compiled object is
            // discarded.
            try
            {
                _ = new System.Text.RegularExpressions.Regex(
                    pattern,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                    TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                // The hint is added only when the pattern has a bare '*' and no ".*". For example,
                // "*.corp.example.com" fails on its leading quantifier and gets the hint, while an
                // unbalanced "(.*" gets none.
                var hint = pattern.Contains('*') && !pattern.Contains(".*")
                    ? " Patterns are regular expressions, not wildcards: use .* for \"anything\" " +
                      "(e.g. .*\\.corp\\.example\\.com)."
                    : string.Empty;
                // The label says which of the two fields failed, and the regex engine's own parse
                // message follows it.
                return Results.Problem(
                    $"{label} is not a valid regular expression: {ex.Message}.{hint}",
                    statusCode: 400);
            }
        }

        // Null means every reference resolved and every non-blank pattern compiled.
        return null;
    }

    /// <summary>
    /// hitCount is the size of the Runs collection as loaded on this entity, so it reflects
    /// whatever runs the query included.
    /// </summary>
    private static object MapApprovalRule(EnrollmentApprovalRule r) => new
    {
        id = r.Id,
        name = r.Name,
        description = r.Description,
        isEnabled = r.IsEnabled,
        priority = r.Priority,
        action = r.Action.ToString(),
        fqdnPattern = r.FqdnPattern,
        subjectPattern = r.SubjectPattern,
        templateId = r.TemplateId,
        templateName = r.Template?.Name,
        allowedProtocol = r.AllowedProtocol?.ToString(),
        ipCidr = r.IpCidr,
        issuingCaId = r.IssuingCaId,
        issuingCaName = r.IssuingCa?.Name,
        hitCount = r.Runs.Count,
        createdAt = r.CreatedAt,
        updatedAt = r.UpdatedAt
    };

    // Keeps the domain's ADUserDisabled revocation rule in step with the
    // domain's AD-disable opt-in: created (enabled) the first time it's
    // switched on, disabled when switched off, enabled on a later re-opt-in
    // (rather than duplicated). The rule is matched to the domain via its
    // ConfigJson's "adDomainId", so rules for other domains are left untouched.
    private static async Task ReconcileAdDisableRuleAsync(IRevocationRepository revocation, AdDomain domain, CancellationToken ct)
    {
        // Only the first rule of type ADUserDisabled whose ConfigJson names this domain is
        // considered. Rules for other domains, and rules whose config cannot be read, never match.
        var existing = (await revocation.GetAllRulesAsync(ct))
            .FirstOrDefault(r => r.RuleType == "ADUserDisabled" && RuleTargetsDomain(r, domain.Id));

        // Each branch writes only when the stored state differs, so calling this again with an
        // unchanged domain does nothing.
        if (domain.RevokeOnAdDisable)
        {
            if (existing is null)
            {
                // A new rule is enabled straight away. Its ConfigJson carries adDomainId so later
                // calls find it through RuleTargetsDomain, and actOnNotFound is set to true.
                await revocation.AddRuleAsync(new RevocationRule
                {
                    RuleType = "ADUserDisabled",
                    Description = $"Revoke certificates whose AD object is disabled/deleted in domain '{domain.Name}'.",
                    Action = RevocationAction.DisableUserAccount,
                    IsEnabled = true,
                    ConfigJson = JsonSerializer.Serialize(new { adDomainId = domain.Id, actOnNotFound = true })
                }, ct);
            }
            else if (!existing.IsEnabled)
            {
                // Re-enabling the existing row, rather than adding one, keeps a single rule per
                // domain across repeated opt-in and opt-out.
                existing.IsEnabled = true;
                await revocation.UpdateRuleAsync(existing, ct);
            }
        }
        else if (existing is not null && existing.IsEnabled)
        {
            // Switching off disables the rule but keeps the row, so a later opt-in takes the
            // re-enable branch above.
            existing.IsEnabled = false;
            await revocation.UpdateRuleAsync(existing, ct);
        }
    }

    /// <summary>
    /// Returns true only when ConfigJson parses and has an adDomainId whose GUID text equals
    /// domainId. Blank config, a missing property, unparseable GUID text or malformed JSON all give
    /// false.
    /// </summary>
    private static bool RuleTargetsDomain(RevocationRule rule, Guid domainId)
    {
        if (string.IsNullOrWhiteSpace(rule.ConfigJson))
        {
            return false;
        }

        try
        {
            // The JsonDocument is disposed by the using declaration, which returns its pooled
            // buffers.
            using var doc = JsonDocument.Parse(rule.ConfigJson);
            return doc.RootElement.TryGetProperty("adDomainId", out var idEl)
                && idEl.TryGetGuid(out var id)
                && id == domainId;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // Bounds check for a domain's own outage-tolerance override.
    private static bool AdOutageToleranceOutOfRange(int? hours, out string error)
    {
        // error is always assigned, as an out parameter requires, and stays empty when the value
        // is accepted.
        error = string.Empty;
        // Null means the domain has no override and is accepted. Bounds are inclusive: 1 and 8760
        // pass, while 0 and 8761 fail.
        if (hours is not null && (hours < 1 || hours > 8760))
        {
            error = "AdOutageToleranceHours must be between 1 and 8760 (one year).";
            return true;
        }

        return false;
    }

    /// <summary>
    /// hasPassword reports only whether a protected bind password is stored, never the value
    /// itself.
    /// </summary>
    private static object MapAdDomain(AdDomain d) => new
    {
        id = d.Id,
        name = d.Name,
        ldapHost = d.LdapHost,
        ldapPort = d.LdapPort,
        useSsl = d.UseSsl,
        skipTlsVerification = d.SkipTlsVerification,
        baseDn = d.BaseDn,
        bindDn = d.BindDn,
        hasPassword = !string.IsNullOrEmpty(d.BindPasswordProtected),
        timeoutSeconds = d.TimeoutSeconds,
        adSyncIntervalSeconds = d.AdSyncIntervalSeconds,
        isEnabled = d.IsEnabled,
        revokeOnAdDisable = d.RevokeOnAdDisable,
        suspendCertsOnAdOutage = d.SuspendCertsOnAdOutage,
        adOutageToleranceHours = d.AdOutageToleranceHours,
        lastSuccessfulAdContactAt = d.LastSuccessfulAdContactAt,
        createdAt = d.CreatedAt,
        updatedAt = d.UpdatedAt
    };

    /// <summary>
    /// keyPrefix and prefix carry the same value under two property names.
    /// </summary>
    private static object MapApiKey(ApiKey k) => new
    {
        id = k.Id,
        name = k.Name,
        description = k.Description,
        scope = k.Scope.ToString(),
        keyPrefix = k.KeyPrefix,
        prefix = k.KeyPrefix,
        createdAt = k.CreatedAt,
        createdBy = k.CreatedBy,
        expiresAt = k.ExpiresAt,
        lastUsedAt = k.LastUsedAt,
        isActive = k.IsActive,
        isRevoked = k.IsRevoked,
        revokedAt = k.RevokedAt
    };

    /// <summary>
    /// subjectJson is passed through as the stored string and is not parsed here.
    /// </summary>
    private static object MapPortalCsr(PortalCsrRequest r) => new
    {
        id = r.Id,
        status = r.Status.ToString(),
        csrPem = r.CsrPem,
        subjectJson = r.SubjectJson,
        createdAt = r.CreatedAt,
        updatedAt = r.UpdatedAt,
        expiresAt = r.ExpiresAt
    };

    /// <summary>
    /// page is 1-based: page 1 skips 0 items, and page 3 with pageSize 20 skips 40 and takes up to
    /// 20. Total counts the whole list, not the returned slice. A page of 0 or less gives a skip
    /// count of zero or less, which Skip treats as skipping nothing.
    /// </summary>
    private static PagedResult<T> Paged<T>(List<T> items, int page, int pageSize) => new()
    {
        Items = items.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
        Total = items.Count,
        Page = page,
        PageSize = pageSize
    };

    /// <summary>
    /// Machine and user defaults are kept as separate parallel fields, each with its own subject,
    /// SAN, key size and template.
    /// </summary>
    private static object MapAgentSettings(AgentDefaultSettings d) => new
    {
        heartbeatIntervalSeconds = d.HeartbeatIntervalSeconds,
        enrollmentPollIntervalSeconds = d.EnrollmentPollIntervalSeconds,
        renewalCheckIntervalSeconds = d.RenewalCheckIntervalSeconds,
        requestTimeoutSeconds = d.RequestTimeoutSeconds,
        rejectedRetrySeconds = d.RejectedRetrySeconds,
        machineSubjectTemplate = d.MachineSubjectTemplate,
        machineSanTemplates = d.MachineSanTemplates,
        machineKeySize = d.MachineKeySize,
        machineTemplateId = d.MachineTemplateId,
        userSubjectTemplate = d.UserSubjectTemplate,
        userSanTemplates = d.UserSanTemplates,
        userKeySize = d.UserKeySize,
        userTemplateId = d.UserTemplateId
    };

    /// <summary>
    /// With no CA, every CA-derived field is null. Otherwise both URLs share the base from
    /// DeriveRevocationBaseUrl, and their path keeps the literal text &lt;CAID&gt; rather than
    /// ca.Id.
    /// </summary>
    private static object MapCrlSettings(
        CrlSettings s, SystemSettings sys, CertificateAuthority? ca, CrlPublisherOptions opts) => new
        {
            fullCrlValidityHours = s.FullCrlValidityHours,
            deltaCrlValidityHours = s.DeltaCrlValidityHours,
            regenAfterFraction = s.RegenAfterFraction,
            checkIntervalSeconds = s.CheckIntervalSeconds,
            outputDirectory = opts.OutputDirectory,
            fullCrlUrl = ca is null ? null : DeriveRevocationBaseUrl(ca.BaseUrl) + "/crl/<CAID>/full.crl",
            deltaCrlUrl = ca is null ? null : DeriveRevocationBaseUrl(ca.BaseUrl) + "/crl/<CAID>/delta.crl",
            lastFullCrlGeneratedAt = ca?.LastCrlGeneratedAt,
            lastDeltaCrlGeneratedAt = ca?.LastDeltaCrlGeneratedAt,
            fullCrlNumber = ca?.CrlNumber,
            deltaCrlNumber = ca?.DeltaCrlNumber
        };

    // The CRL and delta-CRL URLs shown in the settings preview use plain HTTP:
    // a BaseUrl configured as https:// is downgraded.
    private static string DeriveRevocationBaseUrl(string baseUrl)
    {
        // A blank base gives an empty string, so the caller's URL then starts with "/crl/".
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return string.Empty;
        }

        // A base that is not an absolute URI is rewritten by plain text replacement, with case
        // ignored, instead of being parsed.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return baseUrl.Replace("https://", "http://", StringComparison.OrdinalIgnoreCase).TrimEnd('/');
        }

        return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? new UriBuilder(uri) { Scheme = Uri.UriSchemeHttp, Port = -1 }.Uri.ToString().TrimEnd('/')
            : uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// The cast to object gives both branches of the conditional a common type; cert is null when
    /// no TLS leaf info is available.
    /// </summary>
    private static object MapServerSettings(KestrelServerSettings s, TlsLeafInfo? certInfo) => new
    {
        httpPort = s.HttpPort,
        httpsPort = s.HttpsPort,
        tlsCertSource = s.TlsCertSource.ToString(),
        certThumbprint = certInfo?.Thumbprint,
        cert = certInfo is null ? null : (object)new
        {
            // Reached only when certInfo is not null, because of the conditional above.
            subject = certInfo.Subject,
            issuer = certInfo.Issuer,
            notBefore = certInfo.NotBefore,
            notAfter = certInfo.NotAfter,
            isSelfSigned = certInfo.IsSelfSigned
        },
        hstsEnabled = s.HstsEnabled,
        hstsMaxAgeDays = s.HstsMaxAgeDays
    };

    /// <summary>
    /// Secrets are reported only as booleans. The test is != null, so an empty stored string still
    /// counts as set.
    /// </summary>
    private static object MapMailSettings(MailSettings s) => new
    {
        provider = s.Provider.ToString(),
        fromName = s.FromName,
        fromAddress = s.FromAddress,
        toAddresses = s.ToAddresses,
        smtpHost = s.SmtpHost,
        smtpPort = s.SmtpPort,
        smtpUseTls = s.SmtpUseTls,
        smtpUsername = s.SmtpUsername,
        smtpPasswordSet = s.SmtpPassword != null,
        googleClientId = s.GoogleClientId,
        googleClientSecretSet = s.GoogleClientSecret != null,
        googleRefreshTokenSet = s.GoogleRefreshToken != null,
        microsoftClientId = s.MicrosoftClientId,
        microsoftTenantId = s.MicrosoftTenantId,
        microsoftClientSecretSet = s.MicrosoftClientSecret != null
    };

    /// <summary>
    /// Destinations are projected lazily and enumerated when the serializer writes them. secretSet
    /// uses IsNullOrEmpty, so an empty secret counts as unset here.
    /// </summary>
    private static object MapWebhookSettings(WebhookSettings s) => new
    {
        destinations = s.Destinations.Select(d => new
        {
            id = d.Id,
            name = d.Name,
            url = d.Url,
            secretSet = !string.IsNullOrEmpty(d.Secret),
            enabled = d.Enabled
        })
    };

    /// <summary>
    /// Puts the saved settings together with the forwarder's runtime counters, so a single response
    /// shows both configuration and delivery health.
    /// </summary>
    private static object MapSyslogSettings(SyslogSettings s, TeldaBex.Core.Abstractions.SyslogForwarderStatus status) => new
    {
        enabled = s.Enabled,
        host = s.Host,
        port = s.Port,
        transport = s.Transport.ToString(),
        format = s.Format.ToString(),
        tcpFraming = s.TcpFraming.ToString(),
        jsonIncludePriHeader = s.JsonIncludePriHeader,
        appName = s.AppName,
        hostnameOverride = s.HostnameOverride,
        structuredDataId = s.StructuredDataId,
        forwardAuditLog = s.ForwardAuditLog,
        auditFacility = s.AuditFacility,
        forwardServerLog = s.ForwardServerLog,
        serverLogMinimumLevel = s.ServerLogMinimumLevel,
        serverLogFacility = s.ServerLogFacility,
        tlsCaCertificatePem = s.TlsCaCertificatePem,
        tlsAllowUntrusted = s.TlsAllowUntrusted,
        status = new
        {
            enabled = status.Enabled,
            endpoint = status.Endpoint,
            queued = status.Queued,
            sent = status.Sent,
            dropped = status.Dropped,
            failed = status.Failed,
            lastSentAt = status.LastSentAt,
            lastErrorAt = status.LastErrorAt,
            lastError = status.LastError
        }
    };

    // Parses a query-string enum, falling back when it is blank or invalid.
    private static bool TryParseEnum<TEnum>(string? value, TEnum fallback, out TEnum parsed)
        where TEnum : struct, Enum
    {
        // A blank value is a success that yields the fallback, so an omitted query parameter never
        // causes an error.
        if (string.IsNullOrWhiteSpace(value))
        {
            parsed = fallback;
            return true;
        }

        // An unparseable value returns false with parsed set to default(TEnum), not the fallback.
        // Matching ignores case, and numeric text such as "2" also parses.
        return Enum.TryParse(value, ignoreCase: true, out parsed);
    }
}
