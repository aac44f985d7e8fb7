/*
 * Maps the admin routes under /bff/sso-providers that list, read, create, update and delete SSO
 * provider records. Every write follows the same path: the request is turned into a validated
 * entity by BuildProvider or ApplySsoProviderUpdate, both of which end in ValidateProvider. The
 * entity is then persisted, the runtime registration is brought in line with it, and finally an
 * audit entry is written. The runtime manager is touched only after validation passes and the
 * repository call has been made. Every response body goes through MapSsoProvider, which reports
 * whether a client secret exists but never returns the encrypted value.
 */
using Microsoft.AspNetCore.Authorization;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static class BffSsoProviderEndpoints
{
    /// <summary>
    /// All five routes hang off one group, so the console policy set on the group applies to each
    /// of them without per-route attributes.
    /// </summary>
    public static void MapBffSsoProviderEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/bff/sso-providers")
            .RequireAuthorization(new AuthorizeAttribute { Policy = "teldabex:console" });

        group.MapGet("/", async (
            ISsoProviderRepository repo,
            CancellationToken ct) =>
        {
            var all = await repo.GetAllAsync(ct);
            // An empty repository yields 200 with an empty JSON array, not 404.
            return Results.Ok(all.Select(MapSsoProvider).ToList());
        });

        // The guid route constraint means a non-GUID segment never reaches this handler; routing
        // answers it instead.
        group.MapGet("/{id:guid}", async (
            Guid id,
            ISsoProviderRepository repo,
            CancellationToken ct) =>
        {
            var provider = await repo.GetByIdAsync(id, ct);
            return provider is null ? Results.NotFound() : Results.Ok(MapSsoProvider(provider));
        });

        group.MapPost("/", async (
            CreateSsoProviderRequest req,
            ISsoProviderRepository repo,
            ISsoProviderRuntimeManager runtime,
            IFieldEncryptor enc,
            IAuditRepository audit,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // Checks run in a fixed order and the first failure is returned: missing slug, slug
            // format, duplicate slug, missing display name, then entity validation.
            if (string.IsNullOrWhiteSpace(req.Slug))
                return Results.Problem("Slug is required.", statusCode: 400);
            // The pattern allows only lowercase letters, digits and hyphens, so "corp-idp" passes
            // while "Corp IdP" fails with 400.
            if (!System.Text.RegularExpressions.Regex.IsMatch(req.Slug, "^[a-z0-9-]+$"))
                return Results.Problem("Slug must contain only lowercase letters, digits, and hyphens.", statusCode: 400);

            // A duplicate slug is answered with 409 Conflict rather than 400, because the slug is
            // valid in itself.
            if (await repo.GetBySlugAsync(req.Slug, ct) is not null)
                return Results.Conflict(new { error = $"Slug '{req.Slug}' is already in use by another SSO provider." });

            if (string.IsNullOrWhiteSpace(req.DisplayName))
                return Results.Problem("Display name is required.", statusCode: 400);

            // BuildProvider returns exactly one of the two values, so a null error guarantees a
            // non-null provider below.
            var (provider, validationError) = BuildProvider(req, enc);
            if (validationError is not null)
                return Results.BadRequest(new { error = validationError });

            await repo.SaveAsync(provider!, ct);

            // A disabled provider is stored but not registered, so it can be kept as a draft.
            if (provider!.Enabled)
                await runtime.RegisterAsync(provider, ct);

            // Falls back to "admin" when the caller's identity has no name, so the audit entry
            // always has an actor.
            var actor = ctx.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "SsoProvider.Created",
                ActorIdentity = actor,
                ResourceId = provider.Id,
                ResourceType = "SsoProvider",
                Description = $"SSO provider '{provider.DisplayName}' (slug: {provider.Slug}, type: {provider.ProviderType}) created by '{actor}'.",
            }, ct);

            return Results.Ok(MapSsoProvider(provider));
        });

        group.MapPut("/{id:guid}", async (
            Guid id,
            UpdateSsoProviderRequest req,
            ISsoProviderRepository repo,
            ISsoProviderRuntimeManager runtime,
            IFieldEncryptor enc,
            IAuditRepository audit,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            var existing = await repo.GetByIdAsync(id, ct);
            if (existing is null)
                return Results.NotFound();

            // The entity is mutated in place before validation; when validation fails, the handler
            // returns 400 without calling UpdateAsync or the runtime manager.
            var validationError = ApplySsoProviderUpdate(existing, req, enc);
            if (validationError is not null)
                return Results.BadRequest(new { error = validationError });

            await repo.UpdateAsync(existing, ct);

            // Re-register on every save rather than diffing the relevant fields, so the
            // registered scheme always matches the persisted configuration.
            if (existing.Enabled)
                await runtime.RefreshAsync(existing, ct);
            else
                await runtime.UnregisterAsync(existing.Id, ct);

            // The audit text depends on the merged Enabled value, so any save that leaves the
            // provider disabled is logged as "disabled", even if it already was.
            var actor = ctx.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "SsoProvider.Updated",
                ActorIdentity = actor,
                ResourceId = existing.Id,
                ResourceType = "SsoProvider",
                Description = existing.Enabled
                    ? $"SSO provider '{existing.DisplayName}' updated by '{actor}': authority {existing.Authority}, {existing.GroupMappings.Count} group mapping(s)."
                    : $"SSO provider '{existing.DisplayName}' disabled by '{actor}'.",
            }, ct);

            return Results.Ok(MapSsoProvider(existing));
        });

        group.MapDelete("/{id:guid}", async (
            Guid id,
            ISsoProviderRepository repo,
            ISsoProviderRuntimeManager runtime,
            IAdminUserRepository users,
            IAuditRepository audit,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            var existing = await repo.GetByIdAsync(id, ct);
            if (existing is null)
                return Results.NotFound();

            // Any linked account blocks the delete with 409, and in that case nothing is
            // unregistered or removed.
            var linked = await users.CountBySsoProviderAsync(id, ct);
            if (linked > 0)
                return Results.Conflict(new
                {
                    error = $"Cannot delete '{existing.DisplayName}' — {linked} account(s) were " +
                        "provisioned by it. Reassign or remove those accounts first."
                });

            // The runtime registration is removed before the stored record, so no registered
            // scheme is left pointing at a provider whose record is gone.
            await runtime.UnregisterAsync(id, ct);
            await repo.DeleteAsync(existing, ct);

            var actor = ctx.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "SsoProvider.Deleted",
                ActorIdentity = actor,
                ResourceId = id,
                ResourceType = "SsoProvider",
                Description = $"SSO provider '{existing.DisplayName}' (slug: {existing.Slug}) deleted by '{actor}'.",
            }, ct);

            return Results.NoContent();
        });
    }

    /// <summary>
    /// Validates a create request and builds the entity to persist.
    /// </summary>
    private static (SsoProvider? Provider, string? Error) BuildProvider(CreateSsoProviderRequest req, IFieldEncryptor enc)
    {
        // The caller has already checked Slug and DisplayName for blanks, and the Trim calls on
        // them depend on that. Blank optional fields get defaults: scopes "openid profile email",
        // group claim "groups", default role "users", and 90 and 30 lifecycle days. Only a null
        // secret stays null; an empty string is still passed to Protect.
        var provider = new SsoProvider
        {
            Slug = req.Slug.Trim().ToLowerInvariant(),
            ProviderType = req.ProviderType,
            DisplayName = req.DisplayName.Trim(),
            Enabled = req.Enabled,
            Authority = req.Authority?.Trim(),
            ClientId = req.ClientId?.Trim(),
            ClientSecretEncrypted = req.ClientSecret is null ? null : enc.Protect(req.ClientSecret),
            Scopes = string.IsNullOrWhiteSpace(req.Scopes) ? "openid profile email" : req.Scopes.Trim(),
            GroupClaimName = string.IsNullOrWhiteSpace(req.GroupClaimName) ? "groups" : req.GroupClaimName.Trim(),
            DefaultRole = string.IsNullOrWhiteSpace(req.DefaultRole) ? "users" : req.DefaultRole.Trim(),
            GroupMappings = req.GroupMappings?.Select(m => new OidcGroupMapping(m.GroupName, m.Role)).ToList()
                ?? new List<OidcGroupMapping>(),
            LifecycleEnabled = req.LifecycleEnabled,
            InactiveDaysBeforeDisable = req.InactiveDaysBeforeDisable ?? 90,
            DaysAfterDisableBeforeDelete = req.DaysAfterDisableBeforeDelete ?? 30,
        };

        var error = ValidateProvider(provider);
        return error is null ? (provider, null) : (null, error);
    }

    /// <summary>
    /// Applies a partial update to an existing provider and validates the merged result.
    /// </summary>
    private static string? ApplySsoProviderUpdate(SsoProvider existing, UpdateSsoProviderRequest req, IFieldEncryptor enc)
    {
        // Two rules decide whether a field is kept. For DisplayName, Scopes, GroupClaimName and
        // DefaultRole, a blank value keeps the old one. For Authority, ClientId and ClientSecret,
        // only null keeps it. So sending Authority "" stores an empty authority, and on an enabled
        // provider that then fails validation as missing.
        existing.DisplayName = string.IsNullOrWhiteSpace(req.DisplayName) ? existing.DisplayName : req.DisplayName.Trim();
        existing.Enabled = req.Enabled ?? existing.Enabled;
        existing.Authority = req.Authority is null ? existing.Authority : req.Authority.Trim();
        existing.ClientId = req.ClientId is null ? existing.ClientId : req.ClientId.Trim();
        existing.ClientSecretEncrypted = req.ClientSecret is null ? existing.ClientSecretEncrypted : enc.Protect(req.ClientSecret);
        existing.Scopes = string.IsNullOrWhiteSpace(req.Scopes) ? existing.Scopes : req.Scopes.Trim();
        existing.GroupClaimName = string.IsNullOrWhiteSpace(req.GroupClaimName) ? existing.GroupClaimName : req.GroupClaimName.Trim();
        existing.DefaultRole = string.IsNullOrWhiteSpace(req.DefaultRole) ? existing.DefaultRole : req.DefaultRole.Trim();
        // A null list keeps the existing mappings, while an empty list replaces them with none.
        existing.GroupMappings = req.GroupMappings?.Select(m => new OidcGroupMapping(m.GroupName, m.Role)).ToList()
            ?? existing.GroupMappings;
        existing.LifecycleEnabled = req.LifecycleEnabled ?? existing.LifecycleEnabled;
        existing.InactiveDaysBeforeDisable = req.InactiveDaysBeforeDisable ?? existing.InactiveDaysBeforeDisable;
        existing.DaysAfterDisableBeforeDelete = req.DaysAfterDisableBeforeDelete ?? existing.DaysAfterDisableBeforeDelete;

        return ValidateProvider(existing);
    }

    private static string? ValidateProvider(SsoProvider provider)
    {
        // Only the first failing rule is reported, and the Authority and ClientId rules apply only
        // when Enabled is true.
        if (provider.Enabled && string.IsNullOrWhiteSpace(provider.Authority))
            return "An issuer Authority is required to enable this provider.";

        // An enabled provider's authority must be HTTPS. A disabled provider is exempt, so a
        // partially configured draft can still be saved.
        if (provider.Enabled && !string.IsNullOrWhiteSpace(provider.Authority) &&
            !provider.Authority.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "The issuer Authority URL must use HTTPS. A non-HTTPS authority on an enabled provider would break sign-in for every user, not just this provider's — the identity provider must be reachable over HTTPS.";

        if (provider.Enabled && string.IsNullOrWhiteSpace(provider.ClientId))
            return "A client ID is required to enable this provider.";

        // "deny" is valid only as a default role, not as a mapping target. Contains compares
        // case-sensitively, so "Admins" is rejected.
        var validRoles = new[] { "admins", "approvers", "users" };
        string[] validDefaultRoles = [.. validRoles, "deny"];
        if (!validDefaultRoles.Contains(provider.DefaultRole))
            return $"defaultRole must be one of: {string.Join(", ", validDefaultRoles)}.";

        // Only the first mapping with an unknown role is named in the error.
        var badMapping = provider.GroupMappings.FirstOrDefault(m => !validRoles.Contains(m.Role));
        if (badMapping is not null)
            return $"Group mapping for '{badMapping.GroupName}' has an unknown role '{badMapping.Role}'.";

        // Both lifecycle limits are inclusive (1 to 3650) and are checked even on disabled
        // providers, so 0 or 3651 is always rejected.
        if (provider.InactiveDaysBeforeDisable is < 1 or > 3650)
            return "inactiveDaysBeforeDisable must be between 1 and 3650.";
        if (provider.DaysAfterDisableBeforeDelete is < 1 or > 3650)
            return "daysAfterDisableBeforeDelete must be between 1 and 3650.";

        return null;
    }

    /// <summary>
    /// ProviderType is emitted as its enum name, and callbackPath is built from the slug, so slug
    /// "corp" gives "/auth/oidc/corp/callback".
    /// </summary>
    private static object MapSsoProvider(SsoProvider p) => new
    {
        id = p.Id,
        slug = p.Slug,
        providerType = p.ProviderType.ToString(),
        displayName = p.DisplayName,
        enabled = p.Enabled,
        authority = p.Authority,
        clientId = p.ClientId,
        clientSecretSet = p.ClientSecretEncrypted is not null,
        callbackPath = $"/auth/oidc/{p.Slug}/callback",
        scopes = p.Scopes,
        groupClaimName = p.GroupClaimName,
        defaultRole = p.DefaultRole,
        groupMappings = p.GroupMappings.Select(m => new { groupName = m.GroupName, role = m.Role }),
        lifecycleEnabled = p.LifecycleEnabled,
        inactiveDaysBeforeDisable = p.InactiveDaysBeforeDisable,
        daysAfterDisableBeforeDelete = p.DaysAfterDisableBeforeDelete,
        createdAt = p.CreatedAt,
        updatedAt = p.UpdatedAt,
    };
}
