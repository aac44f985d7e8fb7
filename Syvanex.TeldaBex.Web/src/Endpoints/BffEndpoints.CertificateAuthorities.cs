/*
 * Serves the back-end routes that manage certificate authorities: creating root and intermediate
 * authorities, downloading their certificates as PEM or DER, deleting them, choosing the system
 * default, changing the base URL, paging the audit log and reporting domain membership. Id-based
 * handlers load the CA through ICaRepository and report agent-identity CAs as not found, so those
 * never appear through these routes. The three creation handlers run the same gates in sequence:
 * they require a common name and a configured server FQDN, and two of them also enforce a licence
 * cap. They then build a CaInitRequest with defaults and a base URL taken from system settings.
 * Every handler that changes state writes an AuditLogEntry with the caller's name (falling back to
 * "admin") and remote IP. Those that return a CA shape it through MapCa.
 */
using Microsoft.AspNetCore.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    // ==========================================================
    // Route handlers
    // ==========================================================

    private static async Task<IResult> InitCreateHandler(
        BffCaInitRequest body,
        ICaEngine engine,
        ICaRepository caRepo,
        ILicenseService license,
        ISystemSettingsRepository settingsRepo,
        IAuditRepository audit,
        HttpContext http,
        CancellationToken ct)
    {
        // Checked before any repository or licence call, so a blank or whitespace-only name is
        // refused with 400 and nothing is read.
        if (string.IsNullOrWhiteSpace(body.CommonName))
            return Results.Problem("CommonName is required.", statusCode: 400);

        // Only root CAs count against this cap, and intermediates have a separate limit. With a
        // cap of 1 and one existing root, 1 >= 1, so the request is refused with 402 before any
        // settings are read.
        var rootCap = license.GetConstraints().MaxRootCas;
        var existingRoots = await caRepo.GetRootsAsync(ct);
        if (existingRoots.Count >= rootCap)
            return Results.Problem(
                $"This installation allows {rootCap} root CA(s) on the current license tier. " +
                "Upgrade to a Pro license for unlimited CAs.",
                statusCode: StatusCodes.Status402PaymentRequired,
                title: "Root CA limit reached",
                type: "https://product.example/errors/feature-not-licensed");

        // The base URL below is built from these same settings, so creation is refused while the
        // FQDN taken from the stored server URL normalises to blank.
        var sys = await settingsRepo.GetAsync(ct);
        if (string.IsNullOrWhiteSpace(ServerUrlBuilder.NormalizeFqdn(sys.ServerUrl)))
            return Results.Problem("Server FQDN is not configured. Set it in Settings → Server before creating a CA.", statusCode: 400);
        // Options the client leaves out fall back to Rsa4096, DpapiFile storage and ten years of
        // validity. The strings go through ParseEnum, and KeyStoragePath is passed on as given,
        // null included.
        var request = new CaInitRequest
        {
            CommonName              = body.CommonName,
            Organization            = body.Organization,
            OrganizationalUnit      = body.OrganizationalUnit,
            Country                 = body.Country,
            State                   = body.State,
            Locality                = body.Locality,
            KeyAlgorithm            = ParseEnum<KeyAlgorithm>(body.KeyAlgorithm ?? "Rsa4096"),
            KeyStorageProvider      = ParseEnum<KeyStorageProvider>(body.KeyStorageProvider ?? "DpapiFile"),
            ValidityYears           = body.ValidityYears ?? 10,
            BaseUrl                 = ServerUrlBuilder.BuildHttpBase(sys.ServerUrl, sys.ServerSettings),
            KeyStoragePath          = body.KeyStoragePath,
        };

        // The audit entry is written only after InitialiseAsync returns, so an initialisation that
        // throws leaves no Ca.Initialised record.
        var ca = await engine.InitialiseAsync(request, ct);

        // A caller without an identity name is recorded as "admin". Every audited handler below
        // uses the same fallback.
        var actor = http.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new AuditLogEntry
        {
            EventType     = "Ca.Initialised",
            ActorIdentity = actor,
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId    = ca.Id,
            ResourceType  = "CertificateAuthority",
            Description   = $"Root CA '{ca.Name}' initialised with algorithm '{ca.KeyAlgorithm}'.",
        }, ct);

        return Results.Ok(MapCa(ca));
    }

    /// <summary>
    /// Unlike InitCreateHandler, this handler has no licence check. It proceeds only when
    /// GetActiveAsync returns no CA, so it can create just the first authority.
    /// </summary>
    private static async Task<IResult> InitHandler(
        BffCaInitRequest body,
        ICaEngine engine,
        ICaRepository caRepo,
        ISystemSettingsRepository settingsRepo,
        IAuditRepository audit,
        HttpContext http,
        CancellationToken ct)
    {
        // The existing-CA check runs before name validation, so a request with a blank name
        // against an installation that already has a CA gets 409, not 400.
        var existing = await caRepo.GetActiveAsync(ct);
        if (existing is not null)
            return Results.Problem($"A CA already exists ('{existing.Name}'). Use POST /bff/cas/root to add another root.", statusCode: 409);

        if (string.IsNullOrWhiteSpace(body.CommonName))
            return Results.Problem("CommonName is required.", statusCode: 400);

        // Same FQDN gate and request defaults as InitCreateHandler.
        var sys = await settingsRepo.GetAsync(ct);
        if (string.IsNullOrWhiteSpace(ServerUrlBuilder.NormalizeFqdn(sys.ServerUrl)))
            return Results.Problem("Server FQDN is not configured. Set it in Settings → Server before creating a CA.", statusCode: 400);
        var request = new CaInitRequest
        {
            CommonName          = body.CommonName,
            Organization        = body.Organization,
            OrganizationalUnit  = body.OrganizationalUnit,
            Country             = body.Country,
            State               = body.State,
            Locality            = body.Locality,
            KeyAlgorithm        = ParseEnum<KeyAlgorithm>(body.KeyAlgorithm ?? "Rsa4096"),
            KeyStorageProvider  = ParseEnum<KeyStorageProvider>(body.KeyStorageProvider ?? "DpapiFile"),
            ValidityYears       = body.ValidityYears ?? 10,
            BaseUrl             = ServerUrlBuilder.BuildHttpBase(sys.ServerUrl, sys.ServerSettings),
            KeyStoragePath      = body.KeyStoragePath,
        };

        var ca = await engine.InitialiseAsync(request, ct);

        var actor = http.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new AuditLogEntry
        {
            EventType      = "Ca.Initialised",
            ActorIdentity  = actor,
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId     = ca.Id,
            ResourceType   = "CertificateAuthority",
            Description    = $"Root CA '{ca.Name}' initialised with algorithm '{ca.KeyAlgorithm}'.",
        }, ct);

        return Results.Ok(MapCa(ca));
    }

    private static async Task<IResult> InitIntermediateHandler(
        Guid parentId, BffCaInitRequest body,
        ICaEngine engine, ICaRepository caRepo, ILicenseService license,
        ISystemSettingsRepository settingsRepo,
        IAuditRepository audit, HttpContext http, CancellationToken ct)
    {
        // A missing parent and an agent-identity parent both give 404. An existing but inactive
        // parent gives 400 instead.
        var parent = await caRepo.GetByIdAsync(parentId, ct);
        if (parent is null || parent.IsAgentIdentityCa)
            return Results.Problem("Parent CA not found.", statusCode: 404);
        if (!parent.IsActive)
            return Results.Problem($"Parent CA '{parent.Name}' is not active.", statusCode: 400);
        if (string.IsNullOrWhiteSpace(body.CommonName))
            return Results.Problem("CommonName is required.", statusCode: 400);

        // Every CA with a ParentCaId counts, whichever root it sits under, and all CAs are loaded
        // to count them. With a cap of 3 and three existing subordinates, 3 >= 3 refuses with 402.
        var intCap       = license.GetConstraints().MaxIntermediateCas;
        var existingInts = (await caRepo.GetAllAsync(ct)).Count(c => c.ParentCaId is not null);
        if (existingInts >= intCap)
            return Results.Problem(
                $"This installation allows {intCap} intermediate CA(s) on the current license tier. " +
                "Upgrade to a Pro license for unlimited CAs.",
                statusCode: StatusCodes.Status402PaymentRequired,
                title: "Intermediate CA limit reached",
                type: "https://product.example/errors/feature-not-licensed");

        var sys = await settingsRepo.GetAsync(ct);
        if (string.IsNullOrWhiteSpace(ServerUrlBuilder.NormalizeFqdn(sys.ServerUrl)))
            return Results.Problem("Server FQDN is not configured. Set it in Settings → Server before creating a CA.", statusCode: 400);
        var request = new CaInitRequest
        {
            CommonName         = body.CommonName,
            Organization       = body.Organization,
            OrganizationalUnit = body.OrganizationalUnit,
            Country            = body.Country,
            State              = body.State,
            Locality           = body.Locality,
            KeyAlgorithm       = ParseEnum<KeyAlgorithm>(body.KeyAlgorithm       ?? "Rsa4096"),
            KeyStorageProvider = ParseEnum<KeyStorageProvider>(body.KeyStorageProvider ?? "DpapiFile"),
            ValidityYears      = body.ValidityYears ?? 10,
            BaseUrl            = ServerUrlBuilder.BuildHttpBase(sys.ServerUrl, sys.ServerSettings),
            KeyStoragePath     = body.KeyStoragePath,
        };

        // The loaded parent entity is passed to the engine, and its name is reused in the audit
        // description.
        var ca    = await engine.InitialiseIntermediateAsync(request, parent, ct);
        var actor = http.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new AuditLogEntry
        {
            EventType      = "Ca.IntermediateInitialised",
            ActorIdentity  = actor,
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId     = ca.Id,
            ResourceType   = "CertificateAuthority",
            Description    = $"Intermediate CA '{ca.Name}' created under '{parent.Name}' by '{actor}'.",
        }, ct);
        return Results.Ok(MapCa(ca));
    }

    /// <summary>
    /// Returns the stored PEM text unchanged as an ASCII-encoded file download.
    /// </summary>
    private static async Task<IResult> CaCertPemHandler(
        Guid id, ICaRepository caRepo, CancellationToken ct)
    {
        var ca = await caRepo.GetByIdAsync(id, ct);
        if (ca is null || ca.IsAgentIdentityCa) return Results.NotFound();
        // Only spaces are replaced before lower-casing: a CA named "Corp Root CA" downloads as
        // ca-corp-root-ca.pem, and other characters in the name are kept.
        var fileName = $"ca-{ca.Name.Replace(' ', '-').ToLowerInvariant()}.pem";
        return Results.File(
            System.Text.Encoding.ASCII.GetBytes(ca.CertificatePem),
            "application/x-pem-file", fileName);
    }

    private static async Task<IResult> CaCertDerHandler(
        Guid id, ICaRepository caRepo, CancellationToken ct)
    {
        var ca = await caRepo.GetByIdAsync(id, ct);
        if (ca is null || ca.IsAgentIdentityCa) return Results.NotFound();
        // The stored PEM is parsed into a certificate and exported as raw DER bytes, so this
        // download is binary while the PEM one is text.
        using var cert = X509Certificate2.CreateFromPem(ca.CertificatePem.AsSpan());
        var der      = cert.Export(X509ContentType.Cert);
        var fileName = $"ca-{ca.Name.Replace(' ', '-').ToLowerInvariant()}.cer";
        return Results.File(der, "application/pkix-cert", fileName);
    }

    /// <summary>
    /// Each of the four dependency checks below returns 409 with a count before anything is
    /// written, so a refused request changes nothing. Rules and templates are also listed by name,
    /// so the caller knows what to clear.
    /// </summary>
    private static async Task<IResult> DeleteCaHandler(
        Guid id,
        ICaRepository caRepo,
        ICertificateRepository certRepo,
        IEnrollmentApprovalRuleRepository approvalRuleRepo,
        ITemplateRepository templateRepo,
        ICaTrustStore trustStore,
        IAuditRepository audit,
        HttpContext http,
        CancellationToken ct)
    {
        var ca = await caRepo.GetByIdAsync(id, ct);
        if (ca is null || ca.IsAgentIdentityCa)
            return Results.Problem("CA not found.", statusCode: 404);

        // Block deletion while subordinates still exist — they depend on this CA for issuance.
        var children = await caRepo.GetByParentAsync(id, ct);
        if (children.Count > 0)
            return Results.Problem(
                $"Cannot delete CA '{ca.Name}': it has {children.Count} subordinate CA(s). Delete those first.",
                statusCode: 409);

        // Block deletion while active certificates reference this CA.
        var activeCertCount = await certRepo.CountByCaAsync(id, ct);
        if (activeCertCount > 0)
            return Results.Problem(
                $"Cannot delete CA '{ca.Name}': it has {activeCertCount} active certificate(s). Revoke those certificates first.",
                statusCode: 409);

        // Block deletion while enrollment approval rules reference this CA.
        // Rules with a null IssuingCaId inherit the system default and are unaffected.
        var referencingRules = (await approvalRuleRepo.GetAllAsync(ct))
            .Where(r => r.IssuingCaId == id)
            .ToList();
        // For example, two rules named Alpha and Beta give "2 approval rule(s) reference it
        // ('Alpha', 'Beta')".
        if (referencingRules.Count > 0)
            return Results.Problem(
                $"Cannot delete CA '{ca.Name}': {referencingRules.Count} approval rule(s) reference it " +
                $"({string.Join(", ", referencingRules.Select(r => $"'{r.Name}'"))}). " +
                "Remove or reassign those rules first.",
                statusCode: 409);

        // Block deletion while certificate templates reference this CA.
        var referencingTemplates = (await templateRepo.GetAllAsync(ct))
            .Where(t => t.IssuingCaId == id)
            .ToList();
        // Only templates whose IssuingCaId equals this id block deletion.
        if (referencingTemplates.Count > 0)
            return Results.Problem(
                $"Cannot delete CA '{ca.Name}': {referencingTemplates.Count} certificate template(s) reference it " +
                $"({string.Join(", ", referencingTemplates.Select(t => $"'{t.Name}'"))}). " +
                "Reassign those templates first.",
                statusCode: 409);

        // The audit entry is written before the deletes, while the CA's name and type are still at
        // hand from the loaded entity.
        var actor = http.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new AuditLogEntry
        {
            EventType      = "Ca.Deleted",
            ActorIdentity  = actor,
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId     = ca.Id,
            ResourceType   = "CertificateAuthority",
            Description    = $"CA '{ca.Name}' ({ca.CaType}) deleted by '{actor}'.",
        }, ct);

        // Sweep inactive certificates (Expired/Revoked) referencing this CA before deleting it.
        // Active/pending ones were already blocked above; this clears the remaining residue.
        await certRepo.DeleteByCaAsync(ca.Id, ct);
        // Certificates are removed before the CA row that they reference. The trust-store entry is
        // removed last, using the PEM held on the already-loaded entity.
        await caRepo.DeleteAsync(ca, ct);
        trustStore.Remove(ca.CertificatePem);

        return Results.NoContent();
    }

    private static async Task<IResult> SetSystemDefaultHandler(
        Guid id, ICaRepository caRepo, IAuditRepository audit,
        HttpContext http, CancellationToken ct)
    {
        var ca = await caRepo.GetByIdAsync(id, ct);
        if (ca is null || ca.IsAgentIdentityCa)
            return Results.Problem("CA not found.", statusCode: 404);
        // Checked after the lookup, so an unknown id gives 404 and a known but inactive CA gives
        // 400.
        if (!ca.IsActive)
            return Results.Problem("Cannot set an inactive CA as system default.", statusCode: 400);

        // Clear IsSystemDefault on whichever CA currently holds it, then set this one.
        await caRepo.SetSystemDefaultAsync(id, ct);

        // Reflect the change on the returned object without a round-trip re-read.
        ca.IsSystemDefault = true;

        var actor = http.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new AuditLogEntry
        {
            EventType      = "Ca.SystemDefaultChanged",
            ActorIdentity  = actor,
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId     = ca.Id,
            ResourceType   = "CertificateAuthority",
            Description    = $"CA '{ca.Name}' set as system default by '{actor}'.",
        }, ct);

        // The response comes from the in-memory entity with the flag set above, not from a fresh
        // read.
        return Results.Ok(MapCa(ca));
    }

    private static async Task<IResult> UpdateCaBaseUrlHandler(
        Guid id, UpdateCaBaseUrlRequest req,
        ICaRepository caRepo, IAuditRepository audit,
        HttpContext http, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.BaseUrl))
            return Results.Problem("BaseUrl is required.", statusCode: 400);
        // Only absolute URIs with an http or https scheme pass. A relative path or an ftp scheme
        // gives 400, and this happens before the lookup, so even an unknown id gets 400 for a bad
        // URL.
        if (!Uri.TryCreate(req.BaseUrl, UriKind.Absolute, out var parsedUri)
            || (parsedUri.Scheme != "http" && parsedUri.Scheme != "https"))
            return Results.Problem("BaseUrl must be a valid http or https URL.", statusCode: 400);

        var ca = await caRepo.GetByIdAsync(id, ct);
        if (ca is null || ca.IsAgentIdentityCa)
            return Results.Problem("CA not found.", statusCode: 404);

        // The previous value is kept only so the audit description can show the change.
        var oldUrl     = ca.BaseUrl;
        // TrimEnd removes every trailing slash, so a value ending in "//" is stored with neither.
        ca.BaseUrl     = req.BaseUrl.TrimEnd('/');
        await caRepo.UpdateAsync(ca, ct);

        var actor = http.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new AuditLogEntry
        {
            EventType      = "Ca.BaseUrlChanged",
            ActorIdentity  = actor,
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId     = ca.Id,
            ResourceType   = "CertificateAuthority",
            Description    = $"CA '{ca.Name}' base URL changed from '{oldUrl}' to '{ca.BaseUrl}' by '{actor}'.",
        }, ct);

        return Results.Ok(MapCa(ca));
    }

    /// <summary>
    /// Takes no id and serves whichever CA GetActiveAsync returns, using the same file naming and
    /// content type as CaCertPemHandler.
    /// </summary>
    private static async Task<IResult> ExportPemHandler(ICaRepository caRepo, CancellationToken ct)
    {
        var ca = await caRepo.GetActiveAsync(ct);
        if (ca is null) return Results.NotFound();
        var fileName = $"ca-{ca.Name.Replace(' ', '-').ToLowerInvariant()}.pem";
        return Results.File(
            System.Text.Encoding.ASCII.GetBytes(ca.CertificatePem),
            "application/x-pem-file", fileName);
    }

    /// <summary>
    /// Same lookup as ExportPemHandler, with the DER conversion used by CaCertDerHandler.
    /// </summary>
    private static async Task<IResult> ExportDerHandler(ICaRepository caRepo, CancellationToken ct)
    {
        var ca = await caRepo.GetActiveAsync(ct);
        if (ca is null) return Results.NotFound();
        using var cert = X509Certificate2.CreateFromPem(ca.CertificatePem.AsSpan());
        var der = cert.Export(X509ContentType.Cert);
        var fileName = $"ca-{ca.Name.Replace(' ', '-').ToLowerInvariant()}.cer";
        return Results.File(der, "application/pkix-cert", fileName);
    }

    /// <summary>
    /// Deletes whatever CA GetActiveAsync returns, through DeleteCaHandler, so the same dependency
    /// checks, certificate sweep, audit entry and trust-store removal apply.
    /// </summary>
    private static async Task<IResult> DeleteHandler(
        ICaRepository caRepo, ICertificateRepository certRepo,
        IEnrollmentApprovalRuleRepository approvalRuleRepo, ITemplateRepository templateRepo,
        ICaTrustStore trustStore, IAuditRepository audit,
        HttpContext http, CancellationToken ct)
    {
        var ca = await caRepo.GetActiveAsync(ct);
        if (ca is null) return Results.Problem("No active CA to delete.", statusCode: 404);

        return await DeleteCaHandler(ca.Id, caRepo, certRepo, approvalRuleRepo, templateRepo, trustStore, audit, http, ct);
    }

    private static async Task<IResult> GetAuditHandler(
        IAuditRepository repo,
        int page = 1, int pageSize = 25,
        string? eventType = null, string? actor = null,
        CancellationToken ct = default)
    {
        // Pages are 1-based: page 3 with pageSize 25 skips 50 and returns entries 51 to 75 of the
        // filtered results.
        var skip = (page - 1) * pageSize;
        var items = await repo.QueryAsync(eventType, actor, null, null, null, skip, pageSize, ct);
        // Total count — re-query without paging to get count
        var allItems = await repo.QueryAsync(eventType, actor, null, null, null, 0, int.MaxValue, ct);

        // The total is the size of the unpaged list matched by the same eventType and actor
        // filters, so 60 matches at 25 per page lets the client show 3 pages. The property names
        // here become the JSON keys: ActorIdentity is sent as actorName and Description as detail,
        // and the IP address is not returned.
        return Results.Ok(new
        {
            items = items.Select(a => new
            {
                id           = a.Id,
                eventType    = a.EventType,
                actorName    = a.ActorIdentity,
                resourceType = a.ResourceType,
                resourceId   = a.ResourceId,
                detail       = a.Description,
                occurredAt   = a.OccurredAt,
            }).ToList(),
            total    = allItems.Count,
            page,
            pageSize,
        });
    }

    /// <summary>
    /// Reads the membership state once and returns only the joined flag and the domain name.
    /// </summary>
    private static IResult GetDomainStatusHandler(IDomainMembership membership)
    {
        var state = membership.Current();
        return Results.Ok(new { isJoined = state.IsJoined, domainName = state.DomainName });
    }
}
