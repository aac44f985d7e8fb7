/*
 * Admin HTTP handlers that lift login blocks on client addresses, replace and test outbound
 * webhook destinations, save and test syslog forwarding, and list, show and create SCEP enrollment
 * endpoints. Each handler receives its repositories and services as parameters and returns an
 * IResult. Validation failures return before anything is persisted. Saves that change
 * security-relevant state are followed by an audit entry carrying the caller's name, or "admin"
 * when the principal has none. Secrets are stored only in the form returned by
 * IFieldEncryptor.Protect and are unprotected only when a test send needs them.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>Lifts an operator's temporary "this IP keeps failing logins" block.</summary>
    private static async Task<IResult> UnblockIpAsync(
        Guid id,
        IBlockedIpRepository repo, Core.Services.ILoginBlockService loginBlocks,
        IAuditRepository audit, HttpContext http, CancellationToken ct)
    {
        // Resolve the address before deleting so the audit record can name it once
        // the row is gone.
        var entries = await repo.GetAllAsync(false, ct);
        // The block is found by scanning the list and matching on Id. An unknown id returns 404
        // before anything is deleted or any counter is reset.
        var subject = entries.FirstOrDefault(b => b.Id == id);
        if (subject is null) return Results.NotFound(new { error = "Block not found." });

        // A false result from RemoveAsync is also reported as 404. That covers a row that existed
        // at lookup but was gone by the time of the delete.
        if (!await repo.RemoveAsync(id, ct))
            return Results.NotFound(new { error = "Block not found." });

        // Clear the offender's short-term memory too, or their next attempt - arriving
        // the instant the block lifts - would just be blocked all over again.
        loginBlocks.ResetCounter(subject.IpAddress);

        // The audit entry is written only after the removal and the counter reset succeed, so a
        // failed unblock never leaves a "Removed" record. The "u" format prints BlockedAt in the
        // universal sortable pattern ending in Z.
        await audit.AddAsync(new Core.Models.AuditLogEntry
        {
            EventType     = "BlockedIp.Removed",
            ActorIdentity = http.User.Identity?.Name ?? "admin",
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            Description   = $"Unblocked client address {subject.IpAddress} " +
                            $"(was blocked at {subject.BlockedAt:u}: {subject.Reason})",
        }, ct);

        return Results.Ok(new { message = $"{subject.IpAddress} unblocked." });
    }

    // ══════════════════════ Webhooks ══════════════════════════════════════════
    //
    // Configuration for the outbound webhook channel - the destinations that a
    // notification rule with the "Webhook" channel delivers to.

    private static async Task<IResult> GetWebhookSettingsAsync(ISystemSettingsRepository repo, CancellationToken ct)
        => Results.Ok(MapWebhookSettings(await repo.GetWebhookSettingsAsync(ct)));

    /// <summary>
    /// Replaces the whole destination list with the one in the request. Stored data is used only to
    /// carry over existing secrets by Id.
    /// </summary>
    private static async Task<IResult> UpdateWebhookSettingsAsync(
        UpdateWebhookSettingsRequest req,
        ISystemSettingsRepository repo, IFieldEncryptor enc, HttpContext ctx, CancellationToken ct)
    {
        // Stored destinations are keyed by Id so that a request entry naming an existing Id can
        // inherit that destination's encrypted secret.
        var current = await repo.GetWebhookSettingsAsync(ct);
        var existingSecrets = current.Destinations.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());

        var destinations = new List<Core.Models.WebhookDestination>();

        // A null Destinations list is treated as empty, which saves a configuration with no
        // destinations at all.
        foreach (var d in req.Destinations ?? [])
        {
            // Every check returns before SaveWebhookSettingsAsync. One bad entry anywhere rejects
            // the entire list and leaves the stored settings unchanged.
            if (string.IsNullOrWhiteSpace(d.Name) || string.IsNullOrWhiteSpace(d.Url))
                return Results.BadRequest(new { error = "Each destination needs a Name and a URL." });

            if (!Uri.TryCreate(d.Url, UriKind.Absolute, out _))
                return Results.BadRequest(new { error = $"'{d.Url}' is not a valid absolute URL." });

            // An omitted secret on a destination that already has one keeps the stored
            // secret. Any supplied value replaces it (re-encrypted).
            string? resolvedSecret;
            // Inheritance needs an Id that matches a stored destination. A client-supplied Id with
            // no stored match keeps that Id below but starts with no secret.
            if (d.Id is { } existingId && existingSecrets.TryGetValue(existingId, out var existing))
                resolvedSecret = existing.Secret;       // existing stored secret
            else
                resolvedSecret = null;

            // Secret precedence: Secret "abc" is stored as Protect("abc"). A null Secret on a
            // matched Id copies the stored ciphertext unchanged, without unprotecting it. A null
            // Secret with no match stores null.
            destinations.Add(new Core.Models.WebhookDestination
            {
                Id = d.Id ?? Guid.NewGuid(),
                Name = d.Name.Trim(),
                Url = d.Url.Trim(),
                Enabled = d.Enabled,
                Secret = d.Secret is not null ? enc.Protect(d.Secret) : resolvedSecret,
            });
        }

        // Only destinations present in this request survive. A stored destination whose Id is left
        // out of the request is dropped by this save.
        var settings = new Core.Models.WebhookSettings { Destinations = destinations };
        await repo.SaveWebhookSettingsAsync(settings, ctx.User.Identity?.Name, ct);
        // The response is mapped from the settings object just saved, not re-read from the
        // repository.
        return Results.Ok(MapWebhookSettings(settings));
    }

    /// <summary>
    /// Sends a fixed test payload to one destination. The destination is looked up in the persisted
    /// settings, so unsaved edits in a form are not what gets tested.
    /// </summary>
    private static async Task<IResult> SendTestWebhookAsync(
        WebhookTestRequest req,
        ISystemSettingsRepository repo, IFieldEncryptor enc,
        Core.Services.Notifications.IWebhookSender sender, CancellationToken ct)
    {
        var settings = await repo.GetWebhookSettingsAsync(ct);
        var dest = settings.Destinations.FirstOrDefault(d => d.Id == req.DestinationId);
        if (dest is null)
            return Results.BadRequest(new { error = "Destination not found. Save your changes first." });

        // The stored ciphertext is unprotected only when one exists. A null or empty stored secret
        // is passed to the sender as null.
        string? secret = string.IsNullOrEmpty(dest.Secret) ? null : enc.Unprotect(dest.Secret);
        // Property names are written explicitly in camelCase. The timestamp is taken in UTC at the
        // moment of the send.
        var payload = System.Text.Json.JsonSerializer.Serialize(new {
            eventType = "Test",
            severity  = "Informational",
            title     = "Syvanex TeldaBex webhook test",
            message   = "This is a test webhook delivery from Syvanex TeldaBex confirming " +
                        "this destination is reachable.",
            timestamp = DateTime.UtcNow,
        });

        // A new Guid is generated for every test call. A failed send returns 422 carrying the
        // sender's ErrorMessage, and the stored destination is not modified either way.
        var result = await sender.SendAsync(dest.Url, secret, payload, "Test", Guid.NewGuid(), ct);
        return result.Success
            ? Results.Ok(new { message = $"Test webhook sent successfully to {dest.Name}." })
            : Results.UnprocessableEntity(new { error = $"Send failed: {result.ErrorMessage}" });
    }

    // ══════════════════════ Audit log forwarding (SIEM / syslog) ═════════════
    //
    // Configuration for forwarding audit log entries and the server log over syslog
    // to an external collector.

    /// <summary>Returns the syslog settings together with the live forwarder status.</summary>
    private static async Task<IResult> GetSyslogSettingsAsync(
        ISystemSettingsRepository repo, Core.Abstractions.ISyslogForwarder forwarder, CancellationToken ct)
        => Results.Ok(MapSyslogSettings(await repo.GetSyslogSettingsAsync(ct), forwarder.GetStatus()));

    /// <summary>Saves syslog forwarding settings and hot-reloads the forwarder, so
    /// the change takes effect for the very next log entry without a restart.</summary>
    private static async Task<IResult> UpdateSyslogSettingsAsync(
        UpdateSyslogSettingsRequest req,
        ISystemSettingsRepository repo,
        Core.Abstractions.ISyslogForwarder forwarder,
        IAuditRepository audit,
        HttpContext ctx, CancellationToken ct)
    {
        // The stored settings are loaded first so that most omitted request fields can inherit
        // their current values.
        var current = await repo.GetSyslogSettingsAsync(ct);

        // Each enum is parsed from the request text with the stored value supplied to the helper.
        // Any false result rejects the request before anything is saved.
        if (!TryParseEnum<Core.Models.SyslogTransport>(req.Transport, current.Transport, out var transport))
            return Results.BadRequest(new { error = $"Unknown transport '{req.Transport}'." });
        if (!TryParseEnum<Core.Models.SyslogFormat>(req.Format, current.Format, out var format))
            return Results.BadRequest(new { error = $"Unknown format '{req.Format}'." });
        if (!TryParseEnum<Core.Models.SyslogTcpFraming>(req.TcpFraming, current.TcpFraming, out var framing))
            return Results.BadRequest(new { error = $"Unknown TCP framing '{req.TcpFraming}'." });

        // Enabled inherits when omitted, but Host never does. A blank or omitted Host clears it,
        // and with forwarding on that is rejected even if a host is already stored.
        var enabled = req.Enabled ?? current.Enabled;
        var host = string.IsNullOrWhiteSpace(req.Host) ? null : req.Host.Trim();

        if (enabled && string.IsNullOrEmpty(host))
            return Results.BadRequest(new { error = "A collector host is required to enable forwarding." });

        // An omitted port inherits the stored one. For example, 514 passes, while 0 or 65536 is
        // rejected.
        var port = req.Port ?? current.Port;
        if (port is < 1 or > 65535)
            return Results.BadRequest(new { error = "Port must be between 1 and 65535." });

        // Both facility codes must fall in 0 to 23. A single out-of-range value, such as an audit
        // facility of 24, fails the whole request.
        var auditFacility = req.AuditFacility ?? current.AuditFacility;
        var serverFacility = req.ServerLogFacility ?? current.ServerLogFacility;
        if (auditFacility is < 0 or > 23 || serverFacility is < 0 or > 23)
            return Results.BadRequest(new { error = "Syslog facility codes must be between 0 and 23." });

        // The level is checked by parsing it case-insensitively into Serilog's LogEventLevel. The
        // request string itself is what gets stored, so "warning" is saved in lowercase.
        var logLevel = req.ServerLogMinimumLevel ?? current.ServerLogMinimumLevel;
        if (!Enum.TryParse<Serilog.Events.LogEventLevel>(logLevel, ignoreCase: true, out _))
            return Results.BadRequest(new { error = $"Unknown log level '{logLevel}'." });

        // The CA certificate is pasted as PEM. Validate it up front so a malformed paste
        // is reported at save time rather than every subsequent TLS connect failing
        // with an opaque handshake error. An empty value clears the trust root.
        var caPem = string.IsNullOrWhiteSpace(req.TlsCaCertificatePem)
            ? null
            : req.TlsCaCertificatePem.Trim();
        // PEM validation runs only when text was supplied. pemErr carries the helper's explanation
        // into the 400 message.
        if (caPem is not null && !TryValidateCertificatePem(caPem, out var pemErr))
            return Results.BadRequest(new { error = $"TLS CA certificate is not valid PEM: {pemErr}" });

        // A fresh settings object is built on every save. AppName and StructuredDataId keep their
        // stored values when blank, while HostnameOverride is cleared when blank. For the CA PEM,
        // null keeps the stored value, whitespace clears it, and any other text replaces it.
        var settings = new Core.Models.SyslogSettings
        {
            Enabled = enabled,
            Host = host,
            Port = port,
            Transport = transport,
            Format = format,
            TcpFraming = framing,
            JsonIncludePriHeader = req.JsonIncludePriHeader ?? current.JsonIncludePriHeader,
            AppName = string.IsNullOrWhiteSpace(req.AppName) ? current.AppName : req.AppName.Trim(),
            HostnameOverride = string.IsNullOrWhiteSpace(req.HostnameOverride) ? null : req.HostnameOverride.Trim(),
            StructuredDataId = string.IsNullOrWhiteSpace(req.StructuredDataId)
                                ? current.StructuredDataId
                                : req.StructuredDataId.Trim(),
            ForwardAuditLog = req.ForwardAuditLog ?? current.ForwardAuditLog,
            AuditFacility = auditFacility,
            ForwardServerLog = req.ForwardServerLog ?? current.ForwardServerLog,
            ServerLogMinimumLevel = logLevel,
            ServerLogFacility = serverFacility,
            // Omitted = keep what is stored. Empty = clear.
            TlsCaCertificatePem = req.TlsCaCertificatePem is null ? current.TlsCaCertificatePem : caPem,
            TlsAllowUntrusted = req.TlsAllowUntrusted ?? current.TlsAllowUntrusted,
        };

        // ReloadAsync is given no settings, so the save must complete first for the reload to have
        // the new configuration to apply.
        await repo.SaveSyslogSettingsAsync(settings, ctx.User.Identity?.Name, ct);

        // Bring the live forwarder in line with the saved configuration immediately.
        await forwarder.ReloadAsync(ct);

        // The audit entry follows the save and the reload, and its wording depends on whether
        // forwarding ended up enabled.
        var actor = ctx.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new Core.Models.AuditLogEntry
        {
            EventType = "SyslogSettings.Updated",
            ActorIdentity = actor,
            ResourceType = "SystemSettings",
            Description = settings.Enabled
                ? $"Syslog forwarding updated by '{actor}': {settings.Transport} to " +
                  $"{settings.Host}:{settings.Port} ({settings.Format}); audit={settings.ForwardAuditLog}, " +
                  $"serverLog={settings.ForwardServerLog} (min {settings.ServerLogMinimumLevel})."
                : $"Syslog forwarding disabled by '{actor}'.",
        }, ct);

        // The status is read after the reload, so the response reflects the forwarder's state
        // under the new settings.
        return Results.Ok(MapSyslogSettings(settings, forwarder.GetStatus()));
    }

    /// <summary>
    /// Fires one test record at the configured collector so an administrator can
    /// confirm the address, port, transport and ACLs before relying on forwarding.
    /// Always tests the PERSISTED configuration - save first if you have edited it.
    /// </summary>
    private static async Task<IResult> TestSyslogAsync(
        Core.Abstractions.ISyslogForwarder forwarder, CancellationToken ct)
    {
        // Success maps to 200 and failure to 422, both carrying the forwarder's Message text.
        var result = await forwarder.SendTestAsync(null, ct);
        return result.Success
            ? Results.Ok(new { message = result.Message })
            : Results.UnprocessableEntity(new { error = result.Message });
    }

    // ══════════════════════ SCEP Endpoints ════════════════════════════════════

    private static async Task<IResult> ListScepEndpointsAsync(
        Core.Abstractions.IScepEndpointRepository repo,
        Core.Abstractions.ISystemSettingsRepository settingsRepo,
        CancellationToken ct)
    {
        // Server settings are read once per call, and every endpoint's URL is built from the same
        // ServerUrl and ServerSettings combined with its own slug.
        var all = await repo.GetAllAsync(ct);
        var settings = await settingsRepo.GetAsync(ct);
        return Results.Ok(all.Select(e => MapScepEndpoint(e,
            BuildScepUrl(settings.ServerUrl, settings.ServerSettings, e.Slug))).ToList());
    }

    private static async Task<IResult> GetScepEndpointAsync(
        Guid id,
        Core.Abstractions.IScepEndpointRepository repo,
        Core.Abstractions.ISystemSettingsRepository settingsRepo,
        CancellationToken ct)
    {
        // An unknown id returns a bare 404 with no error body.
        var ep = await repo.GetByIdAsync(id, ct);
        if (ep is null) return Results.NotFound();
        var settings = await settingsRepo.GetAsync(ct);
        return Results.Ok(MapScepEndpoint(ep,
            BuildScepUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug)));
    }

    /// <summary>
    /// Runs a fixed sequence of checks, each returning a problem response. Nothing is written until
    /// SaveAsync, so any rejection leaves no endpoint and no audit entry.
    /// </summary>
    private static async Task<IResult> CreateScepEndpointAsync(
        CreateScepEndpointRequest body,
        Core.Abstractions.ILicenseService license,
        Core.Abstractions.IScepEndpointRepository repo,
        Core.Abstractions.ITemplateRepository templateRepo,
        Core.Abstractions.ICaRepository caRepo,
        Core.Abstractions.IAdDomainRepository adDomainRepo,
        Core.Abstractions.IAuditRepository audit,
        Core.Abstractions.IFieldEncryptor enc,
        Core.Abstractions.ISystemSettingsRepository settingsRepo,
        Core.Services.ISecuritySettingsProvider security,
        HttpContext http, CancellationToken ct)
    {
        // The licence is checked before any input, so an unlicensed caller gets 402 regardless of
        // what the body contains.
        if (!license.GetConstraints().ScepEnabled)
            return Results.Problem(
                detail: "SCEP endpoints are not available on the Free tier. Install a Pro license to enable SCEP.",
                statusCode: 402,
                title: "SCEP requires a Pro license",
                type: "https://vendor.example/errors/feature-not-licensed");

        if (string.IsNullOrWhiteSpace(body.Slug))
            return Results.Problem(detail: "Slug is required.", statusCode: 400);

        // Only lowercase ASCII letters, digits and hyphens are allowed. For example, "web-01"
        // passes, while "Web_01" is rejected.
        if (!System.Text.RegularExpressions.Regex.IsMatch(body.Slug, "^[a-z0-9-]+$"))
            return Results.Problem(detail: "Slug must contain only lowercase letters, digits, and hyphens.", statusCode: 400);

        // A slug already taken by another endpoint returns 409 rather than 400.
        var existing = await repo.GetBySlugAsync(body.Slug, ct);
        if (existing is not null)
            return Results.Conflict(new { error = $"Slug '{body.Slug}' is already in use by another SCEP endpoint." });

        if (string.IsNullOrWhiteSpace(body.Name))
            return Results.Problem(detail: "Name is required.", statusCode: 400);

        // An inactive template is rejected the same way as a missing one.
        var template = await templateRepo.GetByIdAsync(body.TemplateId, ct);
        if (template is null || !template.IsActive)
            return Results.Problem(detail: $"Template '{body.TemplateId}' not found or inactive.", statusCode: 400);

        // The helper returns either a ready response or null, and a non-null response is returned
        // unchanged.
        var adLinkedRefusal = RefuseAdLinkedTemplate(template, "a SCEP endpoint");
        if (adLinkedRefusal is not null) return adLinkedRefusal;

        ScepChallengeMode challengeMode;

        // When 'Enforce approval rules' is off an issuing CA is mandatory: with no
        // approval rules to drive CA selection the endpoint needs one to know what it
        // signs with.
        if (!body.EnforceApprovalRules)
        {
            if (body.IssuingCaId is null)
                return Results.Problem(
                    detail: "Issuing CA is required when 'Enforce approval rules' is off.",
                    statusCode: 400);

            var ca = await caRepo.GetByIdAsync(body.IssuingCaId.Value, ct);
            // A CA marked as the agent identity CA is refused as an issuer. When approval rules
            // are enforced, IssuingCaId is not looked up here and is stored exactly as sent.
            if (ca is null || ca.IsAgentIdentityCa)
                return Results.Problem(detail: "Issuing CA not found or not valid.", statusCode: 400);
        }

        challengeMode = ParseEnum<ScepChallengeMode>(body.ChallengeMode);

        // The static password is required only in Static mode. It is still validated and encrypted
        // below in any mode where one is supplied.
        if (challengeMode == ScepChallengeMode.Static && string.IsNullOrWhiteSpace(body.StaticPassword))
            return Results.Problem(detail: "Static password is required when Challenge Mode is Static.", statusCode: 400);

        // An omitted expiry defaults to 10 minutes. The upper bound of 1440 minutes is one day, so
        // 0 or 1441 is rejected.
        var tokenExpiry = body.TokenExpiryMinutes ?? 10;
        if (tokenExpiry is < 1 or > 1440)
            return Results.Problem(detail: "Token expiry must be between 1 and 1440 minutes.", statusCode: 400);

        // An omitted value defaults to one use. Only a lower bound is enforced here.
        var maxUses = body.MaxTokenUses ?? 1;
        if (maxUses < 1)
            return Results.Problem(detail: "Max token uses must be at least 1.", statusCode: 400);

        // Validate the secrets before they are encrypted below, so a weak value is
        // reported with a message naming the field it came from.
        var securitySettings = security.Current;

        // ValidateScepSecret returns an error message or null, judged against a single snapshot of
        // the current security settings. The label names the offending field in the message.
        var psk = ValidateScepSecret(body.StaticPassword, "Static challenge password", securitySettings);
        if (psk is not null)
            return Results.Problem(detail: psk, statusCode: 400);

        var dynamicChallenge = ValidateScepSecret(
            body.DynamicChallengePassword, "Challenge URL password", securitySettings);
        if (dynamicChallenge is not null)
            return Results.Problem(detail: dynamicChallenge, statusCode: 400);

        // The entity is built before the remaining checks because those validators take the
        // endpoint itself. Each password is encrypted only when non-blank and stored as null
        // otherwise.
        var ep = new ScepEndpoint
        {
            Slug = body.Slug,
            Name = body.Name,
            Description = body.Description,
            TemplateId = body.TemplateId,
            IssuingCaId = body.IssuingCaId,
            ChallengeMode = challengeMode,
            StaticPasswordProtected = !string.IsNullOrWhiteSpace(body.StaticPassword)
                ? enc.Protect(body.StaticPassword)
                : null,
            TokenExpiryMinutes = tokenExpiry,
            MaxTokenUses = maxUses,
            EnforceApprovalRules = body.EnforceApprovalRules,
            IsEnabled = body.IsEnabled,
            DynamicChallengeUsername = NullIfBlank(body.DynamicChallengeUsername),
            DynamicChallengePasswordProtected = !string.IsNullOrWhiteSpace(body.DynamicChallengePassword) ? enc.Protect(body.DynamicChallengePassword) : null,
            DynamicChallengeNdesFormat = body.DynamicChallengeNdesFormat ?? true,
            AdProvisioningMode = ParseEnum(
                body.AdProvisioningMode, Core.Models.ScepAdProvisioningMode.Disabled),
            ProvisioningAdDomainId = body.ProvisioningAdDomainId == Guid.Empty
                ? null : body.ProvisioningAdDomainId,
            ProvisioningOuDn = NullIfBlank(body.ProvisioningOuDn),
            ProvisioningGroupDn = NullIfBlank(body.ProvisioningGroupDn),
            RequireGroupMembership = body.RequireGroupMembership ?? true,
            CleanUpProvisionedObjects = body.CleanUpProvisionedObjects ?? true,
            ProvisioningNamePrefix = NullIfBlank(body.ProvisioningNamePrefix) ?? "TELDABEX-",
            ProvisioningMaxObjects = body.ProvisioningMaxObjects ?? 0,
            AllowCertRenewal = body.AllowCertRenewal ?? true,
        };

        // A returned message means the dynamic-challenge fields do not fit together. The endpoint
        // is then discarded unsaved.
        var ndesError = ValidateScepDynamicChallenge(ep);
        if (ndesError is not null)
            return Results.Problem(detail: ndesError, statusCode: 400);

        // The provisioning check can consult the AD domain repository, so it runs last among the
        // validations, just before the save.
        var provisionError = await ValidateScepProvisioningAsync(ep, adDomainRepo, ct);
        if (provisionError is not null)
            return Results.Problem(detail: provisionError, statusCode: 400);

        // The save comes before the URL and the audit entry, so the audit record refers to an
        // endpoint that is already persisted.
        await repo.SaveAsync(ep, ct);

        var settings = await settingsRepo.GetAsync(ct);
        var scepUrl = BuildScepUrl(settings.ServerUrl, settings.ServerSettings, ep.Slug);

        var actor = http.User.Identity?.Name ?? "admin";
        await audit.AddAsync(new Core.Models.AuditLogEntry
        {
            EventType      = "ScepEndpoint.Created",
            ActorIdentity  = actor,
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId     = ep.Id,
            ResourceType   = "ScepEndpoint",
            Description    = $"SCEP endpoint '{ep.Name}' (slug: {ep.Slug}) created.",
        }, ct);

        // The response carries the URL built from the current server settings, matching what the
        // list and get handlers report.
        return Results.Ok(MapScepEndpoint(ep, scepUrl));
    }
}
