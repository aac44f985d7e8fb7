/*
 * Maps the authenticated admin HTTP API for SCEP endpoints, EST endpoints and API keys onto a
 * route group. MapBffEndpoints creates an /api subgroup that needs authorization, passes it to the
 * SCEP and EST mappers, and then adds the API key routes itself. The create and update handlers
 * follow one sequence. They check the licence where one applies, validate the body against the
 * template, CA and directory repositories, change the entity, and persist it. Then they write an
 * audit entry and return the mapped entity along with the URL built from the system settings.
 * Validation failures return before anything is saved.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// The method returns the caller's group, not the /api subgroup it creates, so any chaining
    /// after this call continues at the outer level.
    /// </summary>
    public static RouteGroupBuilder MapBffEndpoints(this RouteGroupBuilder group)
    {
        // RequireAuthorization on this subgroup applies to every route the SCEP, EST and API key
        // mappers add beneath it, so none of the handlers check the caller themselves.
        var api = group.MapGroup("/api").RequireAuthorization();

        // SCEP routes end up under /api/scep-endpoints and EST routes under /api/est-endpoints,
        // both inside the authorized subgroup.
        MapScepAdminEndpoints(api);
        MapEstAdminEndpoints(api);

        // ── API Keys ────────────────────────────────────────────────────
        var apiKeys = api.MapGroup("/api-keys");
        // There is no licence check here or on revoke: only minting a key is gated, so existing
        // keys can still be listed and revoked when the API feature is not licensed.
        apiKeys.MapGet("/", async (IApiKeyRepository repo, CancellationToken ct) =>
            Results.Ok((await repo.GetAllAsync(ct)).Select(MapApiKey)));

        // The key's raw value is returned in this response only; the stored entity holds just the
        // hash and an eight-character prefix.
        apiKeys.MapPost("/", async (
            CreateBffApiKeyRequest req,
            IApiKeyRepository repo,
            ILicenseService license,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // The external REST API is a Pro-only surface — minting keys
            // gates on it.
            if (!license.GetConstraints().ApiEnabled)
            {
                // The request is refused with 402 Payment Required and a problem-details body,
                // before any key material is generated or anything is stored.
                return Results.Problem(
                    "The REST API (and API keys) are not available on the Free tier. Install a Pro license to enable API access.",
                    statusCode: StatusCodes.Status402PaymentRequired,
                    title: "API requires a Pro license",
                    type: "https://product.example/errors/feature-not-licensed");
            }

            // raw is the only copy of the secret. Once the response is sent it cannot be rebuilt
            // from KeyHash, so a lost key can only be revoked and replaced.
            var raw     = GenerateRawKey();
            var hash    = HashKey(raw);
            // The range takes the first eight characters, and it throws if raw is shorter than
            // that. The prefix is stored in clear beside the hash.
            var keyPrefix = raw[..8];
            // CreatedBy stays null when the principal has no name, because no "admin" fallback is
            // applied here, unlike in the audit entries below.
            var key = new ApiKey
            {
                Name      = req.Name,
                Description = req.Description,
                Scope     = ParseEnum<ApiKeyScope>(req.Scope),
                KeyHash   = hash,
                KeyPrefix = keyPrefix,
                ExpiresAt = req.ExpiresAt,
                CreatedBy = ctx.User.Identity?.Name
            };
            // The key is saved before the response is built, so it already exists in storage when
            // the caller first sees rawKey.
            await repo.SaveAsync(key, ct);
            // Return raw key once — it is not stored or retrievable
            return Results.Ok(new { key = MapApiKey(key), rawKey = raw });
        });

        // Revocation keeps the row and only sets IsRevoked and RevokedAt through UpdateAsync. An
        // unknown id gives 404. A key that is already revoked is updated again, and its RevokedAt
        // moves to the current time.
        apiKeys.MapDelete("/{id:guid}", async (Guid id, IApiKeyRepository repo, CancellationToken ct) =>
        {
            var key = await repo.GetByIdAsync(id, ct);
            if (key is null) return Results.NotFound();
            key.IsRevoked = true;
            key.RevokedAt = DateTime.UtcNow;
            await repo.UpdateAsync(key, ct);
            return Results.NoContent();
        });

        // The outer group is returned unchanged, as the extension-method chaining expects.
        return group;
    }

    /// <summary>
    /// EST (RFC 7030) endpoint management. EST is license-gated
    /// (the `EstEnabled` constraint).
    /// </summary>
    private static void MapEstAdminEndpoints(RouteGroupBuilder api)
    {
        // The EST routes mirror the SCEP ones below, but without challenge secrets, token limits
        // or directory provisioning.
        var ests = api.MapGroup("/est-endpoints");

        // The settings are read once and reused to build each endpoint's URL from ServerUrl,
        // ServerSettings and that endpoint's slug, rather than being fetched for every row.
        ests.MapGet("/", async (
            IEstEndpointRepository repo,
            ISystemSettingsRepository settingsRepo,
            CancellationToken ct) =>
        {
            var all = await repo.GetAllAsync(ct);
            var settings = await settingsRepo.GetAsync(ct);
            return Results.Ok(all.Select(e =>
            {
                return MapEstEndpoint(e, BuildEstUrl(settings.ServerUrl, settings.ServerSettings, e.Slug));
            }).ToList());
        });

        ests.MapGet("/{id:guid}", async (
            Guid id,
            IEstEndpointRepository repo,
            ISystemSettingsRepository settingsRepo,
            CancellationToken ct) =>
        {
            // An unknown id returns 404 before the settings are read.
            var ep = await repo.GetByIdAsync(id, ct);
            if (ep is null) return Results.NotFound();
            var settings = await settingsRepo.GetAsync(ct);
            return Results.Ok(MapEstEndpoint(ep, BuildEstUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug)));
        });

        ests.MapPost("/", async (
            CreateEstEndpointRequest body,
            ILicenseService license,
            IEstEndpointRepository repo,
            ITemplateRepository templateRepo,
            ICaRepository caRepo,
            IAuditRepository audit,
            ISystemSettingsRepository settingsRepo,
            HttpContext http,
            CancellationToken ct) =>
        {
            // The licence is checked before any validation, so on an unlicensed install even a
            // malformed body gets 402 rather than 400.
            if (!license.GetConstraints().EstEnabled)
            {
                return Results.Problem(
                    "EST endpoints are not available on the Free tier. Install a Pro license to enable EST.",
                    statusCode: StatusCodes.Status402PaymentRequired,
                    title: "EST requires a Pro license",
                    type: "https://product.example/errors/feature-not-licensed");
            }

            if (string.IsNullOrWhiteSpace(body.Slug))
                return Results.Problem("Slug is required.", statusCode: StatusCodes.Status400BadRequest);
            // For example, "branch-01" passes, while "Branch_01" fails on both the capital letter
            // and the underscore. Blank slugs were already rejected by the check above.
            if (!Regex.IsMatch(body.Slug, "^[a-z0-9-]+$"))
                return Results.Problem("Slug must contain only lowercase letters, digits, and hyphens.", statusCode: StatusCodes.Status400BadRequest);

            // Uniqueness is checked only among EST endpoints. Because this runs before the name
            // check, a body with a taken slug and a blank name gets 409, not 400.
            var existing = await repo.GetBySlugAsync(body.Slug, ct);
            if (existing is not null)
                return Results.Conflict(new { error = $"Slug '{body.Slug}' is already in use by another EST endpoint." });

            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Problem("Name is required.", statusCode: StatusCodes.Status400BadRequest);

            // The template must exist and be active. RefuseAdLinkedTemplate then yields either a
            // ready-made result, which is returned as is, or null to continue.
            var tmpl = await templateRepo.GetByIdAsync(body.TemplateId, ct);
            if (tmpl is null || !tmpl.IsActive)
                return Results.Problem($"Template '{body.TemplateId}' not found or inactive.", statusCode: StatusCodes.Status400BadRequest);
            if (RefuseAdLinkedTemplate(tmpl, "an EST endpoint") is { } adRefused)
                return adRefused;

            // With enforcement off, an issuing CA id is required, must resolve, and must not be
            // IsAgentIdentityCa. With enforcement on, a supplied IssuingCaId is copied onto the
            // entity without a lookup.
            if (!body.EnforceApprovalRules)
            {
                if (body.IssuingCaId is null)
                    return Results.Problem("Issuing CA is required when 'Enforce approval rules' is off.", statusCode: StatusCodes.Status400BadRequest);
                var bypassCa = await caRepo.GetByIdAsync(body.IssuingCaId.Value, ct);
                if (bypassCa is null || bypassCa.IsAgentIdentityCa)
                    return Results.Problem("Issuing CA not found or not valid.", statusCode: StatusCodes.Status400BadRequest);
            }

            var ep = new EstEndpoint
            {
                Slug = body.Slug,
                Name = body.Name,
                Description = body.Description,
                TemplateId = body.TemplateId,
                IssuingCaId = body.IssuingCaId,
                EnforceApprovalRules = body.EnforceApprovalRules,
                IsEnabled = body.IsEnabled,
            };
            // The save happens first and the audit entry only afterwards, so a request rejected
            // above leaves neither a row nor an audit record.
            await repo.SaveAsync(ep, ct);

            var settings = await settingsRepo.GetAsync(ct);
            var estUrl = BuildEstUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug);
            // When the principal has no name, the audit actor is recorded as "admin"; the IP is
            // null when the connection has no remote address.
            var p = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "EstEndpoint.Created",
                ActorIdentity = p,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = ep.Id,
                ResourceType = "EstEndpoint",
                Description = $"EST endpoint '{ep.Name}' (slug: {ep.Slug}) created."
            }, ct);

            return Results.Ok(MapEstEndpoint(ep, estUrl));
        });

        // This is a partial update: a null property in the body leaves that field unchanged, and
        // no path here changes Slug, so the endpoint's URL stays the same.
        ests.MapPut("/{id:guid}", async (
            Guid id,
            UpdateEstEndpointRequest body,
            IEstEndpointRepository repo,
            ITemplateRepository templateRepo,
            ICaRepository caRepo,
            IAuditRepository audit,
            ISystemSettingsRepository settingsRepo,
            HttpContext http,
            CancellationToken ct) =>
        {
            var ep = await repo.GetByIdAsync(id, ct);
            if (ep is null) return Results.NotFound();

            // A Name that is present but blank is rejected, while an absent Name keeps the current
            // one. Description is only skipped when null, so an empty string is stored.
            if (body.Name is not null)
            {
                if (string.IsNullOrWhiteSpace(body.Name))
                    return Results.Problem("Name is required.", statusCode: StatusCodes.Status400BadRequest);
                ep.Name = body.Name;
            }
            if (body.Description is not null) ep.Description = body.Description;

            // A replacement template passes the same active and directory-link checks as on
            // create, before TemplateId is changed.
            if (body.TemplateId is not null)
            {
                var tmpl = await templateRepo.GetByIdAsync(body.TemplateId.Value, ct);
                if (tmpl is null || !tmpl.IsActive)
                    return Results.Problem("Template not found or inactive.", statusCode: StatusCodes.Status400BadRequest);
                if (RefuseAdLinkedTemplate(tmpl, "an EST endpoint") is { } adRefused)
                    return adRefused;
                ep.TemplateId = body.TemplateId.Value;
            }
            // The enforcement flag is applied before the CA is handled, so the invariant check
            // below sees the final combination of both.
            if (body.EnforceApprovalRules is not null)
                ep.EnforceApprovalRules = body.EnforceApprovalRules.Value;
            if (body.IssuingCaId is not null)
            {
                // Guid.Empty is the value that clears the issuing CA, and null leaves it
                // unchanged. For example, {EnforceApprovalRules:false, IssuingCaId:Guid.Empty}
                // clears the CA and is then rejected by the check below.
                if (body.IssuingCaId.Value == Guid.Empty)
                {
                    ep.IssuingCaId = null;
                }
                else
                {
                    var ca = await caRepo.GetByIdAsync(body.IssuingCaId.Value, ct);
                    if (ca is null || ca.IsAgentIdentityCa)
                        return Results.Problem("Issuing CA not found or not valid.", statusCode: StatusCodes.Status400BadRequest);
                    ep.IssuingCaId = body.IssuingCaId;
                }
            }
            // This check runs on the merged state. For example, an endpoint stored with
            // enforcement on and no CA, updated with only EnforceApprovalRules=false, gets 400.
            // Any earlier return here leaves the loaded entity changed in memory, but this handler
            // never calls UpdateAsync for it.
            if (!ep.EnforceApprovalRules && ep.IssuingCaId is null)
                return Results.Problem("Issuing CA is required when 'Enforce approval rules' is off.", statusCode: StatusCodes.Status400BadRequest);
            // IsEnabled is applied only after every check has passed.
            if (body.IsEnabled is not null) ep.IsEnabled = body.IsEnabled.Value;

            await repo.UpdateAsync(ep, ct);

            var settings = await settingsRepo.GetAsync(ct);
            var estUrl = BuildEstUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug);

            var p = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "EstEndpoint.Updated",
                ActorIdentity = p,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = ep.Id,
                ResourceType = "EstEndpoint",
                Description = $"EST endpoint '{ep.Name}' (slug: {ep.Slug}) updated."
            }, ct);

            return Results.Ok(MapEstEndpoint(ep, estUrl));
        });

        // Name and slug are copied before DeleteAsync so the audit description can still use them.
        // ResourceId comes from the route id rather than the deleted entity.
        ests.MapDelete("/{id:guid}", async (
            Guid id,
            IEstEndpointRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var ep = await repo.GetByIdAsync(id, ct);
            if (ep is null) return Results.NotFound();
            var name = ep.Name;
            var slug = ep.Slug;
            await repo.DeleteAsync(ep, ct);

            var p = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "EstEndpoint.Deleted",
                ActorIdentity = p,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = id,
                ResourceType = "EstEndpoint",
                Description = $"EST endpoint '{name}' (slug: {slug}) deleted."
            }, ct);

            return Results.NoContent();
        });
    }

    /// <summary>
    /// The SCEP routes follow the EST pattern and add challenge secrets, token limits and directory
    /// provisioning settings, all checked before saving.
    /// </summary>
    private static void MapScepAdminEndpoints(RouteGroupBuilder api)
    {
        var sceps = api.MapGroup("/scep-endpoints");

        sceps.MapGet("/", async (
            IScepEndpointRepository repo,
            ISystemSettingsRepository settingsRepo,
            CancellationToken ct) =>
        {
            // As with EST, the settings are loaded once per request and shared by every URL built
            // in the projection.
            var all = await repo.GetAllAsync(ct);
            var settings = await settingsRepo.GetAsync(ct);
            return Results.Ok(all.Select(e =>
            {
                return MapScepEndpoint(e, BuildScepUrl(settings.ServerUrl, settings.ServerSettings, e.Slug));
            }).ToList());
        });

        sceps.MapGet("/{id:guid}", async (
            Guid id,
            IScepEndpointRepository repo,
            ISystemSettingsRepository settingsRepo,
            CancellationToken ct) =>
        {
            // An unknown id returns 404 before the settings are read.
            var ep = await repo.GetByIdAsync(id, ct);
            if (ep is null) return Results.NotFound();
            var settings = await settingsRepo.GetAsync(ct);
            return Results.Ok(MapScepEndpoint(ep, BuildScepUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug)));
        });

        sceps.MapPost("/", async (
            CreateScepEndpointRequest body,
            ILicenseService license,
            IScepEndpointRepository repo,
            ITemplateRepository templateRepo,
            ICaRepository caRepo,
            IAuditRepository audit,
            IFieldEncryptor enc,
            ISecuritySettingsProvider security,
            IAdDomainRepository adDomainRepo,
            ISystemSettingsRepository settingsRepo,
            HttpContext http,
            CancellationToken ct) =>
        {
            // SCEP is a Pro-tier surface; creation gates on the license.
            if (!license.GetConstraints().ScepEnabled)
            {
                return Results.Problem(
                    "SCEP endpoints are not available on the Free tier. Install a Pro license to enable SCEP.",
                    statusCode: StatusCodes.Status402PaymentRequired,
                    title: "SCEP requires a Pro license",
                    type: "https://product.example/errors/feature-not-licensed");
            }

            // The slug rule is the same as for EST. Uniqueness is checked against SCEP endpoints
            // only, and before the name check.
            if (string.IsNullOrWhiteSpace(body.Slug))
                return Results.Problem("Slug is required.", statusCode: StatusCodes.Status400BadRequest);
            if (!Regex.IsMatch(body.Slug, "^[a-z0-9-]+$"))
                return Results.Problem("Slug must contain only lowercase letters, digits, and hyphens.", statusCode: StatusCodes.Status400BadRequest);

            var existing = await repo.GetBySlugAsync(body.Slug, ct);
            if (existing is not null)
                return Results.Conflict(new { error = $"Slug '{body.Slug}' is already in use by another SCEP endpoint." });

            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Problem("Name is required.", statusCode: StatusCodes.Status400BadRequest);

            // The template must exist, be active, and pass RefuseAdLinkedTemplate; a non-null
            // result from that helper is returned as the response.
            var tmpl = await templateRepo.GetByIdAsync(body.TemplateId, ct);
            if (tmpl is null || !tmpl.IsActive)
                return Results.Problem($"Template '{body.TemplateId}' not found or inactive.", statusCode: StatusCodes.Status400BadRequest);
            if (RefuseAdLinkedTemplate(tmpl, "a SCEP endpoint") is { } adRefused)
                return adRefused;

            // With enforcement off, the endpoint must name its issuing CA explicitly.
            if (body.EnforceApprovalRules is false)
            {
                // Because the test is "is false", a missing value skips this block, and the entity
                // later gets EnforceApprovalRules = true through "is not false". So null behaves
                // like true.
                if (body.IssuingCaId is null)
                    return Results.Problem("Issuing CA is required when 'Enforce approval rules' is off.", statusCode: StatusCodes.Status400BadRequest);
                var bypassCa = await caRepo.GetByIdAsync(body.IssuingCaId.Value, ct);
                if (bypassCa is null || bypassCa.IsAgentIdentityCa)
                    return Results.Problem("Issuing CA not found or not valid.", statusCode: StatusCodes.Status400BadRequest);
            }

            // One snapshot of the security settings judges both secrets. Each ValidateScepSecret
            // call returns an error message or null, and both run before either secret is
            // encrypted.
            var currentSettings = security.Current;
            var staticProtect = ValidateScepSecret(body.StaticPassword, "Static challenge password", currentSettings);
            if (staticProtect is not null)
                return Results.Problem(staticProtect, statusCode: StatusCodes.Status400BadRequest);

            var urlProtect = ValidateScepSecret(body.DynamicChallengePassword, "Challenge URL password", currentSettings);
            if (urlProtect is not null)
                return Results.Problem(urlProtect, statusCode: StatusCodes.Status400BadRequest);

            // Only non-blank passwords are encrypted. A whitespace-only static password counts as
            // absent and leaves staticEncrypted null.
            string? staticEncrypted = null;
            if (!string.IsNullOrWhiteSpace(body.StaticPassword))
                staticEncrypted = enc.Protect(body.StaticPassword);

            // Static mode requires a static password in this same request. For example,
            // ChallengeMode "Static" with StaticPassword "   " gets 400.
            var challengeMode = ParseEnum<ScepChallengeMode>(body.ChallengeMode);
            if (challengeMode == ScepChallengeMode.Static && staticEncrypted is null)
                return Results.Problem("Static password is required when Challenge Mode is Static.", statusCode: StatusCodes.Status400BadRequest);

            // The range is inclusive: 0 and 1441 are rejected, while 1 and 1440 are accepted. An
            // absent value skips the check and defaults to 60 below.
            if (body.TokenExpiryMinutes is { } tokenExpiry && (tokenExpiry < 1 || tokenExpiry > 1440))
                return Results.Problem("Token expiry must be between 1 and 1440 minutes.", statusCode: StatusCodes.Status400BadRequest);
            // An absent MaxTokenUses skips this check and defaults to 1. Any value below 1, such
            // as 0 or -5, is rejected.
            if (body.MaxTokenUses is { } maxUses && maxUses < 1)
                return Results.Problem("Max token uses must be at least 1.", statusCode: StatusCodes.Status400BadRequest);

            // Blank strings are stored as null through NullIfBlank, and a Guid.Empty domain id
            // becomes null. A blank name prefix falls back to the fixed default, and IsEnabled
            // defaults to true.
            var ep = new ScepEndpoint
            {
                Slug = body.Slug,
                Name = body.Name,
                Description = body.Description,
                TemplateId = body.TemplateId,
                IssuingCaId = body.IssuingCaId,
                ChallengeMode = challengeMode,
                StaticPasswordProtected = staticEncrypted,
                TokenExpiryMinutes = body.TokenExpiryMinutes ?? 60,
                MaxTokenUses = body.MaxTokenUses ?? 1,
                IsEnabled = body.IsEnabled,
                DynamicChallengeUsername = NullIfBlank(body.DynamicChallengeUsername),
                DynamicChallengePasswordProtected = string.IsNullOrWhiteSpace(body.DynamicChallengePassword)
                    ? null
                    : enc.Protect(body.DynamicChallengePassword),
                DynamicChallengeNdesFormat = body.DynamicChallengeNdesFormat ?? true,
                AdProvisioningMode = ParseEnum<ScepAdProvisioningMode>(body.AdProvisioningMode),
                ProvisioningAdDomainId = body.ProvisioningAdDomainId == Guid.Empty ? null : body.ProvisioningAdDomainId,
                ProvisioningOuDn = NullIfBlank(body.ProvisioningOuDn),
                ProvisioningGroupDn = NullIfBlank(body.ProvisioningGroupDn),
                RequireGroupMembership = body.RequireGroupMembership ?? false,
                CleanUpProvisionedObjects = body.CleanUpProvisionedObjects ?? false,
                ProvisioningNamePrefix = NullIfBlank(body.ProvisioningNamePrefix) ?? "TELDABEX-",
                ProvisioningMaxObjects = body.ProvisioningMaxObjects ?? 0,
                EnforceApprovalRules = body.EnforceApprovalRules is not false,
                AllowCertRenewal = body.AllowCertRenewal ?? false
            };

            // Both validators work on the assembled entity rather than the request, so they see
            // the defaults and normalised values. The dynamic challenge check runs first, then the
            // provisioning check against the directory domain repository, and nothing is saved
            // until both pass.
            var dynamicError = ValidateScepDynamicChallenge(ep);
            if (dynamicError is not null)
                return Results.Problem(dynamicError, statusCode: StatusCodes.Status400BadRequest);

            var provisioningError = await ValidateScepProvisioningAsync(ep, adDomainRepo, ct);
            if (provisioningError is not null)
                return Results.Problem(provisioningError, statusCode: StatusCodes.Status400BadRequest);

            // The save happens before the settings read and the audit entry, so a failure in
            // validation never reaches storage or the audit log.
            await repo.SaveAsync(ep, ct);

            var settings = await settingsRepo.GetAsync(ct);
            var scepUrl = BuildScepUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug);

            var p = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "ScepEndpoint.Created",
                ActorIdentity = p,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = ep.Id,
                ResourceType = "ScepEndpoint",
                Description = $"SCEP endpoint '{ep.Name}' (slug: {ep.Slug}) created."
            }, ct);

            return Results.Ok(MapScepEndpoint(ep, scepUrl));
        });

        sceps.MapPut("/{id:guid}", async (
            Guid id,
            UpdateScepEndpointRequest body,
            IScepEndpointRepository repo,
            ITemplateRepository templateRepo,
            ICaRepository caRepo,
            IAdDomainRepository adDomainRepo,
            IAuditRepository audit,
            IFieldEncryptor enc,
            ISystemSettingsRepository settingsRepo,
            ISecuritySettingsProvider security,
            HttpContext http,
            CancellationToken ct) =>
        {
            // An unknown id returns 404 before any field is touched.
            var ep = await repo.GetByIdAsync(id, ct);
            if (ep is null) return Results.NotFound();

            if (body.Name is not null)
            {
                if (string.IsNullOrWhiteSpace(body.Name))
                    return Results.Problem("Name is required.", statusCode: StatusCodes.Status400BadRequest);
                ep.Name = body.Name;
            }
            if (body.Description is not null) ep.Description = body.Description;
            // A replacement template gets the same checks as on create before TemplateId is
            // changed.
            if (body.TemplateId is not null)
            {
                var tmpl = await templateRepo.GetByIdAsync(body.TemplateId.Value, ct);
                if (tmpl is null || !tmpl.IsActive)
                    return Results.Problem("Template not found or inactive.", statusCode: StatusCodes.Status400BadRequest);
                if (RefuseAdLinkedTemplate(tmpl, "a SCEP endpoint") is { } adRefused)
                    return adRefused;
                ep.TemplateId = body.TemplateId.Value;
            }
            if (body.EnforceApprovalRules is not null)
                ep.EnforceApprovalRules = body.EnforceApprovalRules.Value;
            // As for EST, Guid.Empty clears the issuing CA, null keeps it, and any other id must
            // resolve to a CA that is not IsAgentIdentityCa.
            if (body.IssuingCaId is not null)
            {
                if (body.IssuingCaId.Value == Guid.Empty)
                {
                    ep.IssuingCaId = null;
                }
                else
                {
                    var ca = await caRepo.GetByIdAsync(body.IssuingCaId.Value, ct);
                    if (ca is null || ca.IsAgentIdentityCa)
                        return Results.Problem("Issuing CA not found or not valid.", statusCode: StatusCodes.Status400BadRequest);
                    ep.IssuingCaId = body.IssuingCaId;
                }
            }
            // After applying partial updates, ensure the bypass invariant
            // still holds: enforcement-off requires an explicit issuing CA.
            if (!ep.EnforceApprovalRules && ep.IssuingCaId is null)
                return Results.Problem("Issuing CA is required when 'Enforce approval rules' is off.", statusCode: StatusCodes.Status400BadRequest);
            // ChallengeMode is applied before the static password check, so a switch to Static is
            // accepted only if this request or the stored entity supplies a password.
            if (body.ChallengeMode is not null)
                ep.ChallengeMode = ParseEnum<ScepChallengeMode>(body.ChallengeMode);

            // Both secrets are validated against a single settings snapshot before either one is
            // encrypted onto the entity.
            var currentSettings = security.Current;
            var staticError = ValidateScepSecret(body.StaticPassword, "Static challenge password", currentSettings);
            if (staticError is not null)
                return Results.Problem(staticError, statusCode: StatusCodes.Status400BadRequest);

            var urlError = ValidateScepSecret(body.DynamicChallengePassword, "Challenge URL password", currentSettings);
            if (urlError is not null)
                return Results.Problem(urlError, statusCode: StatusCodes.Status400BadRequest);

            // A blank StaticPassword leaves the stored encrypted value in place; this handler has
            // no path that clears it.
            if (!string.IsNullOrWhiteSpace(body.StaticPassword))
                ep.StaticPasswordProtected = enc.Protect(body.StaticPassword);
            // For example, an endpoint with no stored static password and a body of
            // {ChallengeMode:"Static"} gets 400, while the same body with a StaticPassword is
            // accepted.
            if (ep.ChallengeMode == ScepChallengeMode.Static && ep.StaticPasswordProtected is null)
                return Results.Problem("Static password is required when Challenge Mode is Static.", statusCode: StatusCodes.Status400BadRequest);

            // The bounds are the same as on create, 1 to 1440 minutes, but the value is stored
            // only when present, so existing values are never re-checked.
            if (body.TokenExpiryMinutes is { } tokenExpiry)
            {
                if (tokenExpiry < 1 || tokenExpiry > 1440)
                    return Results.Problem("Token expiry must be between 1 and 1440 minutes.", statusCode: StatusCodes.Status400BadRequest);
                ep.TokenExpiryMinutes = tokenExpiry;
            }
            if (body.MaxTokenUses is { } maxUses)
            {
                if (maxUses < 1)
                    return Results.Problem("Max token uses must be at least 1.", statusCode: StatusCodes.Status400BadRequest);
                ep.MaxTokenUses = maxUses;
            }
            if (body.IsEnabled is not null) ep.IsEnabled = body.IsEnabled.Value;

            // An empty username clears the stored one through NullIfBlank, while null keeps it.
            // The dynamic challenge password can be replaced but never cleared here.
            if (body.DynamicChallengeUsername is not null)
                ep.DynamicChallengeUsername = NullIfBlank(body.DynamicChallengeUsername);
            if (!string.IsNullOrWhiteSpace(body.DynamicChallengePassword))
                ep.DynamicChallengePasswordProtected = enc.Protect(body.DynamicChallengePassword);
            if (body.DynamicChallengeNdesFormat is not null)
                ep.DynamicChallengeNdesFormat = body.DynamicChallengeNdesFormat.Value;

            // This runs after every dynamic challenge field has been merged, and before any
            // provisioning field is applied.
            var dynamicError = ValidateScepDynamicChallenge(ep);
            if (dynamicError is not null)
                return Results.Problem(dynamicError, statusCode: StatusCodes.Status400BadRequest);

            // Unlike create, ParseEnum gets the current mode as its second argument here.
            if (body.AdProvisioningMode is not null)
                ep.AdProvisioningMode = ParseEnum<ScepAdProvisioningMode>(body.AdProvisioningMode, ep.AdProvisioningMode);
            // As on create, Guid.Empty clears the domain and null leaves it unchanged.
            if (body.ProvisioningAdDomainId is not null)
                ep.ProvisioningAdDomainId = body.ProvisioningAdDomainId == Guid.Empty ? null : body.ProvisioningAdDomainId;
            if (body.ProvisioningOuDn is not null)
                ep.ProvisioningOuDn = NullIfBlank(body.ProvisioningOuDn);
            if (body.ProvisioningGroupDn is not null)
                ep.ProvisioningGroupDn = NullIfBlank(body.ProvisioningGroupDn);
            if (body.RequireGroupMembership is not null)
                ep.RequireGroupMembership = body.RequireGroupMembership.Value;
            if (body.CleanUpProvisionedObjects is not null)
                ep.CleanUpProvisionedObjects = body.CleanUpProvisionedObjects.Value;
            // A blank prefix resets to the default rather than null, so this path never stores a
            // null prefix.
            if (body.ProvisioningNamePrefix is not null)
                ep.ProvisioningNamePrefix = NullIfBlank(body.ProvisioningNamePrefix) ?? "TELDABEX-";
            if (body.ProvisioningMaxObjects is not null)
                ep.ProvisioningMaxObjects = body.ProvisioningMaxObjects.Value;
            if (body.AllowCertRenewal is not null)
                ep.AllowCertRenewal = body.AllowCertRenewal.Value;

            // The provisioning rules are checked against the fully merged entity. Any failure
            // returns before UpdateAsync, so the changes applied above are not written by this
            // handler.
            var provisioningError = await ValidateScepProvisioningAsync(ep, adDomainRepo, ct);
            if (provisioningError is not null)
                return Results.Problem(provisioningError, statusCode: StatusCodes.Status400BadRequest);

            await repo.UpdateAsync(ep, ct);

            var settings = await settingsRepo.GetAsync(ct);
            var scepUrl = BuildScepUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug);

            var p = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "ScepEndpoint.Updated",
                ActorIdentity = p,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = ep.Id,
                ResourceType = "ScepEndpoint",
                Description = $"SCEP endpoint '{ep.Name}' (slug: {ep.Slug}) updated."
            }, ct);

            return Results.Ok(MapScepEndpoint(ep, scepUrl));
        });

        // Delete mirrors the EST handler: name and slug are copied before DeleteAsync for the
        // audit text, and the route id is recorded as ResourceId.
        sceps.MapDelete("/{id:guid}", async (
            Guid id,
            IScepEndpointRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var ep = await repo.GetByIdAsync(id, ct);
            if (ep is null) return Results.NotFound();
            var name = ep.Name;
            var slug = ep.Slug;
            await repo.DeleteAsync(ep, ct);

            var p = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "ScepEndpoint.Deleted",
                ActorIdentity = p,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = id,
                ResourceType = "ScepEndpoint",
                Description = $"SCEP endpoint '{name}' (slug: {slug}) deleted."
            }, ct);

            return Results.NoContent();
        });
    }
}
