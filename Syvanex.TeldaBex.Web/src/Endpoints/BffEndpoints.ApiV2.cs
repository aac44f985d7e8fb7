/*
 * Registers the /api/v2 routes for certificate templates and approval rules on a single route
 * group, with handlers that get repositories and services by dependency injection. The template
 * catalog reads are anonymous, while every other route inherits RequireAuthorization and
 * AllowAnonymousForIapHmac from its subgroup. Each create and update handler follows the same
 * sequence: validate the body, check AD linkage through RefuseAdLinkageOnNonJoinedServer and
 * AdLinkConflict, change the entity, persist it through its repository, then write an audit entry
 * whose actor falls back to "admin". Updates are partial, so a null body field keeps the stored
 * value, and built-in templates accept only a restricted subset of fields. Deletes refuse built-in
 * templates and templates still referenced by certificates, and rule creation is capped by the
 * license constraints.
 */
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Ad;
using Syvanex.TeldaBex.Core.Services.Scep;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Data.Repositories;
using Syvanex.TeldaBex.Web.Authentication;
using static Syvanex.TeldaBex.Web.ApiSurface.Contracts.ContractMappers;
using System.Diagnostics;
using System.Management;
using System.Net.Security;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// The templates and approval-rules subgroups both hang off the one /api/v2 group, so they
    /// inherit its prefix.
    /// </summary>
    public static void MapBffEndpoints(this WebApplication app, RateLimiterOptions rateLimits, bool isDevelopment)
    {
        var api = app.MapGroup("/api/v2");

        // The template read endpoints below are [AllowAnonymous]: this surface is consumed by portal
        // users as well as server administrators.

        // -- Certificate Templates ---------------------------------------------------------------------------
        var templates = api.MapGroup("/templates").RequireAuthorization().AllowAnonymousForIapHmac();

        // Lists every template, inactive ones included, except the one whose Id is
        // BuiltInTemplates.AgentMtlsId, and maps each through MapTemplate. The handler's
        // [AllowAnonymous] lets this read through the group's RequireAuthorization.
        templates.MapGet("/", [AllowAnonymous] async (ITemplateRepository repo, CancellationToken ct) =>
            Results.Ok((await repo.GetAllAsync(ct))
                .Where(t => t.Id != BuiltInTemplates.AgentMtlsId)
                .Select(MapTemplate).ToList()));

        // Process-bound portal mTLS credentials are cert-identified endpoint identities,
        // not portal templates; they are omitted from the ordinary template catalog.

        templates.MapGet("/enrollable", [AllowAnonymous] async (ITemplateRepository repo, CancellationToken ct) =>
            Results.Ok((await repo.GetAllAsync(ct))
                .Where(t => t.IsActive && t.Id != BuiltInTemplates.AgentMtlsId)
                .Select(MapTemplate).ToList()));

        // Checks run in a fixed order: blank name gives 400, a duplicate name gives 409, then the
        // AD-linkage refusal and the self-service conflict are checked, and only after that is the
        // entity built and saved.
        templates.MapPost("/", async (
            CreateTemplateRequest body,
            ITemplateRepository repo,
            IAuditRepository audit,
            IDomainMembership membership,
            HttpContext http,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Problem("Template name is required.", statusCode: 400);
            // A name already returned by GetByNameAsync is refused with 409 before anything is
            // saved.
            if (await repo.GetByNameAsync(body.Name, ct) is not null)
                return Results.Problem($"Template name '{body.Name}' is already in use.", statusCode: 409);

            // AD-linked templates (issue-as-subject) are only valid on a domain-joined server.
            var adLinkRefusal = RefuseAdLinkageOnNonJoinedServer(body.ValidationAdDomainId, membership);
            // The helper returns a finished result when it refuses and null otherwise, so a
            // non-null value ends the request here.
            if (adLinkRefusal is not null) return adLinkRefusal;

            // Mutual exclusion (issue-as-subject): an AD-linked template
            // cannot also be available for self-service.
            if (body.ValidationAdDomainId is { } newDomainId
                && newDomainId != Guid.Empty
                && body.AvailableSelfService)
            {
                // Guid.Empty counts as not linked, matching how it is stored as null below. A body
                // with ValidationAdDomainId = Guid.Empty and AvailableSelfService = true therefore
                // passes this check.
                return AdLinkConflict(body.Name, ["the self-service portal (template is available for self-service)"]);
            }

            // Omitted text fields take fixed defaults: "Rsa2048", "DigitalSignature,
            // KeyEncipherment", "Manual", "upn" and "UserSpecified". A Guid.Empty domain is stored
            // as null. New templates always start with IsBuiltIn false and IsActive true. Unlike
            // the built-in update path, RequiresApproval and AutoEnrollEnabled are stored exactly
            // as sent.
            var t = new CertificateTemplate
            {
                Name = body.Name,
                Description = body.Description ?? string.Empty,
                ValidityDays = body.ValidityDays,
                KeyAlgorithm = ParseEnum<KeyAlgorithm>(body.KeyAlgorithm ?? "Rsa2048"),
                MinimumKeySizeBits = body.MinimumKeySizeBits,
                KeyUsage = ParseKeyUsage(body.KeyUsage ?? "DigitalSignature, KeyEncipherment"),
                ExtendedKeyUsageOids = body.ExtendedKeyUsageOids ?? [],
                AllowedSanTypes = (body.AllowedSanTypes ?? []).Select(s => ParseEnum<SanType>(s)).ToList(),
                SubjectMapping = ParseEnum<SubjectMappingMode>(body.SubjectMapping ?? "Manual"),
                SubjectMappingSourceField = body.SubjectMappingSourceField ?? "upn",
                SubjectMappingExpression = body.SubjectMappingExpression,
                AutoEnrollEnabled = body.AutoEnrollEnabled,
                RequiresApproval = body.RequiresApproval,
                RenewalThresholdDays = body.RenewalThresholdDays,
                ValidityWarningThresholdDays = body.ValidityWarningThresholdDays,
                ValidationAdDomainId = body.ValidationAdDomainId == Guid.Empty ? null : body.ValidationAdDomainId,
                AvailableSelfService = body.AvailableSelfService,
                SelfServiceSubjectMode = ParseEnum<SelfServiceSubjectMode>(body.SelfServiceSubjectMode ?? "UserSpecified"),
                IssuingCaId = body.IssuingCaId,
                IsBuiltIn = false,
                IsActive = true
            };

            // The template is persisted before auditing, so a save that throws leaves no
            // Template.Created entry.
            await repo.SaveAsync(t, ct);
            // A principal without a Name claim is audited as "admin".
            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "Template.Created",
                ActorIdentity = actor,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = t.Id,
                ResourceType = "CertificateTemplate",
                Description = $"Template '{t.Name}' created."
            }, ct);

            return Results.Ok(MapTemplate(t));
        });

        // UpdateTemplateRequest fields are nullable. A null field leaves the stored value
        // unchanged, and every check below runs before any field is written.
        templates.MapPut("/{id:guid}", async (
            Guid id,
            UpdateTemplateRequest body,
            ITemplateRepository repo,
            IAuditRepository audit,
            IDomainMembership membership,
            HttpContext http,
            CancellationToken ct) =>
        {
            // An unknown id returns 404 before any validation runs.
            var t = await repo.GetByIdAsync(id, ct); if (t is null) return Results.NotFound();

            // AD-linked templates (issue-as-subject) are only valid on a domain-joined server.
            var adLinkRefusal = RefuseAdLinkageOnNonJoinedServer(body.ValidationAdDomainId, membership, t.ValidationAdDomainId);
            // Unlike the create path, the helper also receives the stored ValidationAdDomainId.
            if (adLinkRefusal is not null) return adLinkRefusal;

            // Mutual exclusion (issue-as-subject): an AD-linked template
            // cannot also be available for self-service. A template's linkage may come
            // from the body (this save) or already exist on the stored template -- check both.
            bool bodyOrStoredLinked =
                (body.ValidationAdDomainId is { } bodyDomainId ? bodyDomainId != Guid.Empty : AdLinkedIdentityResolver.IsAdLinked(t));
            // The body's domain id takes precedence over the stored linkage. If the body omits the
            // domain on a template that IsAdLinked reports as linked and sends
            // AvailableSelfService true, the save is refused. If the body sends Guid.Empty with
            // true, it passes. An omitted AvailableSelfService never triggers this check.
            if (bodyOrStoredLinked && body.AvailableSelfService == true)
            {
                // The conflict message uses the stored template name.
                return AdLinkConflict(t.Name, ["the self-service portal (this save makes the template available for self-service)"]);
            }

            // Turning AD-linkage ON over an existing assignment is also refused while
            // that template is still the target of a submit assignment, a non-Agent
            // approval rule, or still available for self-service: removing
            // AvailableSelfService in this same save is acknowledging the portal
            // reference. A switch BETWEEN two domains keeps the existing check (those
            // references could then point at a template whose linkage no longer agrees).
            if (body.ValidationAdDomainId is { } newDomainId
                && newDomainId != Guid.Empty
                && t.ValidationAdDomainId != newDomainId)
            {
                // The reference check runs only when linkage is switched on or moved to a
                // different domain, so re-sending the current domain id skips it. The result is a
                // mutable list of conflict descriptions.
                var conflicts = await FindNonAgentUsesAsync(id, t, http.RequestServices, ct);
                if (body.AvailableSelfService == false)
                {
                    // The ordinal prefix match means portal conflicts must start with exactly "the
                    // self-service portal". For example, the list [portal entry, rule X] with
                    // AvailableSelfService false becomes [rule X] and is still refused, while a
                    // list holding only the portal entry becomes empty and the save proceeds.
                    conflicts.RemoveAll(c => c.StartsWith("the self-service portal", StringComparison.Ordinal));
                }
                if (conflicts.Count > 0)
                {
                    // Any remaining conflict refuses the whole save, leaving the stored template
                    // untouched.
                    return AdLinkConflict(t.Name, conflicts);
                }
            }

            // For built-ins, body values for description, key algorithm, key usage, EKUs, SAN
            // types, subject mapping and ValidityWarningThresholdDays are ignored without an
            // error.
            if (t.IsBuiltIn)
            {
                // Only allow limited edits on built-ins: configuration-policy fields may
                // be adjusted (lifetime, renewal, auto-enroll) plus the AD-linkage,
                // self-service and issuing-CA binding fields.
                if (body.AutoEnrollEnabled.HasValue) t.AutoEnrollEnabled = body.AutoEnrollEnabled.Value;
                if (body.RequiresApproval.HasValue) t.RequiresApproval = body.RequiresApproval.Value;
                if (body.ValidityDays.HasValue) t.ValidityDays = body.ValidityDays.Value;
                if (body.RenewalThresholdDays.HasValue) t.RenewalThresholdDays = body.RenewalThresholdDays.Value;
                if (body.IsActive.HasValue) t.IsActive = body.IsActive.Value;
                if (body.ValidationAdDomainId.HasValue) t.ValidationAdDomainId = body.ValidationAdDomainId == Guid.Empty ? null : body.ValidationAdDomainId;
                if (body.AvailableSelfService.HasValue) t.AvailableSelfService = body.AvailableSelfService.Value;
                if (body.SelfServiceSubjectMode != null) t.SelfServiceSubjectMode = ParseEnum<SelfServiceSubjectMode>(body.SelfServiceSubjectMode);
                if (body.IssuingCaId.HasValue) t.IssuingCaId = body.IssuingCaId == Guid.Empty ? null : body.IssuingCaId;

                // This runs after the body is applied, so a built-in that ends up requiring
                // approval has auto-enroll forced off. That happens even when the same request
                // sent AutoEnrollEnabled true. Only the built-in branch does this.
                if (t.RequiresApproval) t.AutoEnrollEnabled = false;
            }
            else
            {
                // Non-built-in templates accept every field. A null field keeps the stored value,
                // while an empty string is stored as given.
                if (body.Description != null) t.Description = body.Description;
                if (body.ValidityDays.HasValue) t.ValidityDays = body.ValidityDays.Value;
                if (body.KeyAlgorithm != null) t.KeyAlgorithm = ParseEnum<KeyAlgorithm>(body.KeyAlgorithm);
                if (body.MinimumKeySizeBits.HasValue) t.MinimumKeySizeBits = body.MinimumKeySizeBits.Value;
                if (body.KeyUsage != null) t.KeyUsage = ParseKeyUsage(body.KeyUsage);
                if (body.ExtendedKeyUsageOids != null) t.ExtendedKeyUsageOids = body.ExtendedKeyUsageOids;
                if (body.AllowedSanTypes != null) t.AllowedSanTypes = body.AllowedSanTypes.Select(s => ParseEnum<SanType>(s)).ToList();
                if (body.SubjectMapping != null) t.SubjectMapping = ParseEnum<SubjectMappingMode>(body.SubjectMapping);
                if (body.SubjectMappingSourceField != null) t.SubjectMappingSourceField = body.SubjectMappingSourceField;
                if (body.SubjectMappingExpression != null) t.SubjectMappingExpression = body.SubjectMappingExpression;
                if (body.AutoEnrollEnabled.HasValue) t.AutoEnrollEnabled = body.AutoEnrollEnabled.Value;
                if (body.RequiresApproval.HasValue) t.RequiresApproval = body.RequiresApproval.Value;
                if (body.RenewalThresholdDays.HasValue) t.RenewalThresholdDays = body.RenewalThresholdDays.Value;
                if (body.ValidityWarningThresholdDays.HasValue) t.ValidityWarningThresholdDays = body.ValidityWarningThresholdDays.Value;
                if (body.IsActive.HasValue) t.IsActive = body.IsActive.Value;
                // Guid.Empty removes the AD link by storing null, and an omitted value keeps the
                // current link.
                if (body.ValidationAdDomainId.HasValue) t.ValidationAdDomainId = body.ValidationAdDomainId == Guid.Empty ? null : body.ValidationAdDomainId;
                if (body.AvailableSelfService.HasValue) t.AvailableSelfService = body.AvailableSelfService.Value;
                if (body.SelfServiceSubjectMode != null) t.SelfServiceSubjectMode = ParseEnum<SelfServiceSubjectMode>(body.SelfServiceSubjectMode);
                // Guid.Empty clears the issuing CA binding in the same way.
                if (body.IssuingCaId.HasValue) t.IssuingCaId = body.IssuingCaId == Guid.Empty ? null : body.IssuingCaId;
            }

            // UpdatedAt is stamped in UTC only after all field changes, and only on this update
            // path.
            t.UpdatedAt = DateTime.UtcNow;
            // The template is persisted before auditing, so a failed update writes no
            // Template.Updated entry.
            await repo.UpdateAsync(t, ct);
            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "Template.Updated",
                ActorIdentity = actor,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = t.Id,
                ResourceType = "CertificateTemplate",
                Description = $"Template '{t.Name}' updated."
            }, ct);

            return Results.Ok(MapTemplate(t));
        });

        // Deletion is guarded three times: built-ins are refused, active certificate references
        // are refused, and a database FK failure is refused. Each refusal gives a 409 with an
        // error object rather than problem details.
        templates.MapDelete("/{id:guid}", async (
            Guid id, ITemplateRepository repo, ICertificateRepository certRepo, IAuditRepository audit,
            HttpContext http, CancellationToken ct) =>
        {
            // An unknown id returns 404 before any other check.
            var t = await repo.GetByIdAsync(id, ct); if (t is null) return Results.NotFound();
            if (t.IsBuiltIn) return Results.Conflict(new { error = $"Built-in template '{t.Name}' cannot be deleted." });

            // Pre-check for active (Issued/PendingApproval) certificates that still
            // reference this template. Deleting the template would leave those certs
            // pointing at a missing FK target and violate certificates_template_id_fkey,
            // surfacing as a generic 500. Surface a clear 409 with the count so an
            // operator can revoke or wait before deleting.
            var activeRefs = await certRepo.CountActiveByTemplateAsync(id, ct);
            // A nonzero count stops the delete, and the message includes it. For example, 3 issued
            // certificates produce "has 3 active certificate(s)".
            if (activeRefs > 0)
                return Results.Conflict(new
                {
                    error = $"Template '{t.Name}' cannot be deleted because it has {activeRefs} active " +
                            $"certificate(s). Revoke or let them expire first, or just deactivate the template."
                });

            // The name is copied before the delete so the catch message and the audit entry can
            // still use it.
            var name = t.Name;
            try
            {
                // Only DbUpdateException is turned into a 409. Other exceptions propagate, and no
                // audit entry is written in either case.
                await repo.DeleteAsync(id, ct);
            }
            catch (DbUpdateException)
            {
                // FK-violation fallback in case a non-active cert still references this
                // template (e.g. Revoked rows we still keep for audit). Surface a friendly
                // 409 rather than letting the framework convert this to a generic 500.
                return Results.Conflict(new
                {
                    error = $"Template '{name}' cannot be deleted because historical certificates " +
                            $"still reference it. Deactivate the template instead."
                });
            }

            // The audit entry is written only after a successful delete and uses the route id as
            // ResourceId.
            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "Template.Deleted",
                ActorIdentity = actor,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = id,
                ResourceType = "CertificateTemplate",
                Description = $"Template '{name}' deleted."
            }, ct);

            return Results.NoContent();
        });

        // -- Approval Rules ----------------------------------------------------------------------------------
        var rules = api.MapGroup("/approval-rules").RequireAuthorization().AllowAnonymousForIapHmac();

        // Returns every rule, without paging or filtering, each mapped through MapApprovalRule.
        rules.MapGet("/", async (IEnrollmentApprovalRuleRepository repo, CancellationToken ct) =>
            Results.Ok((await repo.GetAllAsync(ct)).Select(MapApprovalRule).ToList()));

        rules.MapGet("/{id:guid}", async (Guid id, IEnrollmentApprovalRuleRepository repo, CancellationToken ct) =>
        {
            var r = await repo.GetByIdAsync(id, ct);
            return r is null ? Results.NotFound() : Results.Ok(MapApprovalRule(r));
        });

        // Checks run in this order: name, then references and patterns, then the license cap.
        // Invalid input therefore gets its own error before any 402.
        rules.MapPost("/", async (
            CreateApprovalRuleRequest body,
            IEnrollmentApprovalRuleRepository repo,
            ITemplateRepository templates,
            ICaRepository cas,
            ILicenseService license,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Problem("Name is required.", statusCode: 400);

            // The helper returns a result to send back when input is invalid, and null when the
            // request may continue.
            var referenceError = await ValidateApprovalRuleInputAsync(
                body.TemplateId, body.IssuingCaId, body.FqdnPattern, body.SubjectPattern, templates, cas, ct);
            if (referenceError is not null) return referenceError;

            // License tier cap on approval rules (Pro = unlimited).
            var ruleCap = license.GetConstraints().MaxApprovalRules;
            // The cap is compared with the count of all stored rules, disabled ones included. With
            // a cap of 3 and 3 rules stored, the fourth create gets 402.
            var existingRuleCount = (await repo.GetAllAsync(ct)).Count;
            if (existingRuleCount >= ruleCap)
            {
                return Results.Problem(
                    $"This installation allows {ruleCap} approval rule(s) on the current license tier. Upgrade to a Pro license for unlimited rules.",
                    statusCode: StatusCodes.Status402PaymentRequired,
                    title: "Approval rule limit reached",
                    type: "https://product.example/errors/feature-not-licensed");
            }

            // Omitted values default to IsEnabled true, Priority 100 and Action "AutoApprove".
            // AllowedProtocol is parsed only when present. Unlike the update path, empty pattern
            // strings are stored as sent rather than turned into null.
            var r = new EnrollmentApprovalRule
            {
                Name = body.Name,
                Description = body.Description ?? string.Empty,
                IsEnabled = body.IsEnabled ?? true,
                Priority = body.Priority ?? 100,
                Action = ParseEnum<ApprovalRuleAction>(body.Action ?? "AutoApprove"),
                FqdnPattern = body.FqdnPattern,
                SubjectPattern = body.SubjectPattern,
                TemplateId = body.TemplateId,
                AllowedProtocol = body.AllowedProtocol is null ? null : ParseEnum<EnrollmentProtocol>(body.AllowedProtocol),
                IpCidr = body.IpCidr,
                IssuingCaId = body.IssuingCaId
            };

            // The rule is saved before auditing. Rule audit entries carry no ActorIpAddress,
            // unlike the template entries.
            await repo.SaveAsync(r, ct);
            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "ApprovalRule.Created",
                ActorIdentity = actor,
                ResourceId = r.Id,
                ResourceType = "EnrollmentApprovalRule",
                Description = $"Approval rule '{r.Name}' created by '{actor}'."
            }, ct);
            return Results.Ok(MapApprovalRule(r));
        });

        // A partial update: a null field keeps its stored value, and some fields treat an empty
        // value as a request to clear.
        rules.MapPut("/{id:guid}", async (
            Guid id,
            UpdateApprovalRuleRequest body,
            IEnrollmentApprovalRuleRepository repo,
            ITemplateRepository templates,
            ICaRepository cas,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var r = await repo.GetByIdAsync(id, ct);
            if (r is null) return Results.NotFound();

            // Validation sees only the raw body values, not the merged rule, so omitted fields
            // reach the helper as null.
            var referenceError = await ValidateApprovalRuleInputAsync(
                body.TemplateId, body.IssuingCaId, body.FqdnPattern, body.SubjectPattern, templates, cas, ct);
            if (referenceError is not null) return referenceError;

            if (body.Name != null) r.Name = body.Name;
            if (body.Description != null) r.Description = body.Description;
            if (body.IsEnabled.HasValue) r.IsEnabled = body.IsEnabled.Value;
            if (body.Priority.HasValue) r.Priority = body.Priority.Value;
            if (body.Action != null) r.Action = ParseEnum<ApprovalRuleAction>(body.Action);
            // For the three text patterns, "" clears the stored value to null and an omitted value
            // keeps it.
            if (body.FqdnPattern != null) r.FqdnPattern = body.FqdnPattern == "" ? null : body.FqdnPattern;
            if (body.SubjectPattern != null) r.SubjectPattern = body.SubjectPattern == "" ? null : body.SubjectPattern;
            if (body.IpCidr != null) r.IpCidr = body.IpCidr == "" ? null : body.IpCidr;
            // Guid.Empty unbinds the template, and the issuing CA below follows the same rule.
            if (body.TemplateId.HasValue) r.TemplateId = body.TemplateId == Guid.Empty ? null : body.TemplateId;
            // An empty string clears the protocol restriction. Any other text is parsed into
            // EnrollmentProtocol.
            if (body.AllowedProtocol != null) r.AllowedProtocol = body.AllowedProtocol == "" ? null : ParseEnum<EnrollmentProtocol>(body.AllowedProtocol);
            if (body.IssuingCaId.HasValue) r.IssuingCaId = body.IssuingCaId == Guid.Empty ? null : body.IssuingCaId;

            // UpdatedAt is set in UTC after every field change and before the update is persisted.
            r.UpdatedAt = DateTime.UtcNow;
            await repo.UpdateAsync(r, ct);
            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "ApprovalRule.Updated",
                ActorIdentity = actor,
                ResourceId = r.Id,
                ResourceType = "EnrollmentApprovalRule",
                Description = $"Approval rule '{r.Name}' updated by '{actor}'."
            }, ct);
            return Results.Ok(MapApprovalRule(r));
        });
    }
}
