/*
 * Implements the console's deployment HTTP API: it saves deployment targets and shared
 * credentials, tests connections, runs per-product discovery, starts and verifies deployments, and
 * lists run history and default configs. Each write path parses the target type, validates it, and
 * then passes the config JSON through EncryptConfigCredentials. That method protects every secret
 * field with one Data Protection purpose and leaves values that already carry the
 * protected-payload prefix as they are, so saving the same config again never double-encrypts it.
 * A target that names a shared credential relaxes the required-secret checks. Test and discovery
 * endpoints then overlay that credential onto the entered config. Failures there come back as 200
 * responses with Ok=false, so the form can show the message inline.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;
using Syvanex.TeldaBex.Core.Services.Deployment.Kemp;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Static endpoint container. MapDeploymentEndpoints registers every route on the /bff group, and
/// the private helpers below it carry the encryption, validation and projection logic that the
/// route handlers share.
/// </summary>
public static class BffDeploymentEndpoints
{
    /// <summary>
    /// Every Protect call in this file uses this one purpose string. Changing it would stop
    /// previously stored secrets from being unprotected, because Data Protection keys payloads to
    /// the purpose they were created with.
    /// </summary>
    private const string CredentialProtectorPurpose = "Syvanex.TeldaBex.Deployment.Credentials";

    // Secret fields of a standalone credential's config; EncryptCredentialSecrets
    // encrypts ONLY these fields.
    private static readonly string[] CredentialSecretFields =
        { "encryptedPassword", "encryptedPrivateKey", "encryptedBearerToken",
          "encryptedClientCertPfx", "encryptedClientCertPassword", "encryptedAdminToken" };

    // A target config may fall back to a credential, so these fields are
    // optional there.
    private static readonly string[] CredentialSuppliedFields =
        { "username", "encryptedPassword", "encryptedPrivateKey", "encryptedBearerToken",
          "encryptedClientCertPfx", "encryptedClientCertPassword", "encryptedAdminToken" };

    /// <summary>
    /// Registers all routes when the app starts. Each handler receives its repositories and
    /// services through minimal-API parameter injection, and receives the cancellation token of its
    /// request.
    /// </summary>
    public static void MapDeploymentEndpoints(this WebApplication app)
    {
        // Every route below is under /bff and requires the "teldabex:console" authorization policy,
        // so none of them is anonymous.
        var group = app.MapGroup("/bff").RequireAuthorization("teldabex:console");

        // ── Deployment Targets ──────────────────────────────────────────────

        group.MapGet("/deployment-targets", async (IDeploymentTargetRepository repo, CancellationToken ct) =>
        {
            // Loads every target. Each one is projected by MapTargetResponse, which also computes
            // the next schedule window for that target.
            var targets = await repo.GetAllAsync(ct);
            // The projection includes the stored ConfigJson with its secrets still encrypted, so
            // no plaintext secret leaves the server through this list.
            return Results.Ok(targets.Select(MapTargetResponse));
        });

        // Lists the server's time zones for the schedule picker, and reports which zone is local
        // so the UI can preselect it.
        group.MapGet("/deployment-timezones", () =>
        {
            // The server's local zone id is returned separately. ApplySchedule stores "UTC" when
            // no zone is sent, so the UI needs this to show what the server uses.
            var local = TimeZoneInfo.Local.Id;
            // Sorted by display name, ignoring case, so the dropdown order doesn't depend on how
            // the operating system enumerates its zones.
            var zones = TimeZoneInfo.GetSystemTimeZones()
                .Select(z => new { Id = z.Id, DisplayName = z.DisplayName })
                .OrderBy(z => z.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The response shape is { ServerTimeZoneId, Zones: [{ Id, DisplayName }] }.
            return Results.Ok(new { ServerTimeZoneId = local, Zones = zones });
        });

        // The {id:guid} route constraint means a non-GUID id never reaches this handler and fails
        // routing instead.
        group.MapGet("/deployment-targets/{id:guid}", async (Guid id, IDeploymentTargetRepository repo, CancellationToken ct) =>
        {
            // A missing target returns 404. A found target is projected the same way as the list
            // endpoint, including its next schedule window.
            var t = await repo.GetByIdAsync(id, ct);
            return t is null ? Results.NotFound() : Results.Ok(MapTargetResponse(t));
        });

        // Create path, in order: parse the type, validate type-specific rules and the schedule,
        // enforce the license caps, encrypt the secrets, normalise the stored type, resolve the
        // certificate, then persist. Every rejection happens before AddAsync, so nothing is
        // written on failure.
        group.MapPost("/deployment-targets", async (
            CreateDeploymentTargetRequest req,
            IDeploymentTargetRepository repo,
            ICertificateRepository internalCerts,
            ILicenseService license,
            ILicenseUsageService licenseUsage,
            IDataProtectionProvider dp,
            CancellationToken ct) =>
        {
            // Case-insensitive parse, so "iis" and "IIS" both work. An unknown name returns 400
            // with the name echoed back.
            if (!Enum.TryParse<DeploymentTargetType>(req.Type, ignoreCase: true, out var type))
                return Results.BadRequest($"Unknown type '{req.Type}'.");

            // For now this only checks that an IIS target resolves at least one site. Every other
            // type passes.
            var typeError = ValidateTypeSpecificConfig(type, req.ConfigJson);
            if (typeError is not null) return Results.BadRequest(typeError);

            // Returns null when the schedule is missing or disabled, so only an enabled schedule
            // can reject the request.
            var scheduleError = ValidateSchedule(req.Schedule);
            if (scheduleError is not null) return Results.BadRequest(scheduleError);

            // Starter tier (issue #106): cap the number of configured deployment
            // targets. Checked before persisting so an over-limit create never
            // leaves an orphaned row. FortiGate firewall and FortiAnalyzer are
            // the one product — the cap counts them together under FortiGate.
            var isFortiGateFamily = type is DeploymentTargetType.FortiGateFirewall
                or DeploymentTargetType.Fortinet;
            // Despite its name, targetCount holds the full list of targets. The count of
            // same-family targets is taken from it on the next line.
            var targetCount = await repo.GetAllAsync(ct);
            // The two firewall enum values share one count. For example, with two
            // FortiGateFirewall targets and one Fortinet target stored, creating either type gives
            // existingTargets = 3. Any other type counts only its own type.
            var existingTargets = isFortiGateFamily
                ? targetCount.Count(t => t.Type is DeploymentTargetType.FortiGateFirewall or DeploymentTargetType.Fortinet)
                : targetCount.Count(t => t.Type == type);
            // The license constraints are fetched once and used for both checks below.
            var targetConstraints = await license.GetConstraintsAsync(ct);
            // The total-targets bucket is checked against the same-type count computed above, not
            // against the count of all targets. A refusal returns UpsellResult with the upsell
            // details that Allows produced.
            if (!licenseUsage.Allows(LicenseUsageBucket.DeploymentTargetsTotal, existingTargets, targetConstraints, out var upsellTotal))
                return UpsellResult(upsellTotal);
            // Firewall-family types get a second check against their own bucket. FortiGateFirewall
            // uses the DeploymentTargetsFortiGate bucket and Fortinet uses the FortiAnalyzer
            // bucket, and both compare against the shared family count.
            if (isFortiGateFamily
                && !licenseUsage.Allows(
                    type == DeploymentTargetType.FortiGateFirewall
                        ? LicenseUsageBucket.DeploymentTargetsFortiGate
                        : LicenseUsageBucket.DeploymentTargetsFortiAnalyzer,
                    existingTargets, targetConstraints, out var upsellFortiGate))
                return UpsellResult(upsellFortiGate);

            // A CredentialId in the request is what relaxes the required-secret checks.
            // EncryptConfigCredentials also adds empty placeholder keys for fields that the
            // credential can supply.
            bool credentialSupplied = req.CredentialId.HasValue;
            string encryptedConfig;
            // Any exception thrown while encrypting becomes a 400 carrying its message. This
            // covers malformed JSON and a missing required password or token.
            try { encryptedConfig = EncryptConfigCredentials(req.ConfigJson, type, dp, credentialSupplied); }
            catch (Exception ex) { return Results.BadRequest($"Invalid config: {ex.Message}"); }

            // Encryption above ran with the request type, so a Fortinet config was serialized in
            // the FortinetDeploymentConfig shape. Only the persisted Type is folded: Fortinet
            // becomes FortiGateFirewall and SophosXg becomes SophosFirewall.
            var dbType = type switch
            {
                DeploymentTargetType.Fortinet => DeploymentTargetType.FortiGateFirewall,
                DeploymentTargetType.SophosXg => DeploymentTargetType.SophosFirewall,
                _ => type
            };

            // Name is trimmed. LastDiscoveryJson is stored as sent, so the edit form can show
            // earlier discovery results without running discovery again.
            var target = new DeploymentTarget
            {
                Name = req.Name.Trim(),
                Type = dbType,
                ConfigJson = encryptedConfig,
                IsEnabled = req.IsEnabled,
                RemoveOldCertFromStore = req.RemoveOldCertFromStore,
                CredentialId = req.CredentialId,
                LastDiscoveryJson = req.LastDiscoveryJson,
            };
            // Copies the schedule fields only when a schedule was sent. An absent schedule leaves
            // the entity's defaults.
            ApplySchedule(target, req.Schedule);

            // InternalCertId wins when both ids are sent, and in that case it is stored without
            // looking it up.
            if (req.InternalCertId.HasValue)
                target.IssuedCertificateId = req.InternalCertId;
            else if (req.CertId.HasValue)
            {
                // CertId is resolved through the issued-certificate repository. The entity's own
                // Id is stored and the public link is cleared, so the target ends up bound to
                // exactly one certificate.
                var publicCertId = req.CertId.Value;
                var cert = await internalCerts.GetByIdAsync(publicCertId, ct);
                // An unknown certificate returns 400 and the target is never added.
                if (cert is null) return Results.BadRequest($"Certificate {publicCertId} not found.");
                target.IssuedCertificateId = cert.Id;
                target.PublicCertificateId = null;
            }

            // AddAsync stages the target and SaveAsync commits it. The Created location uses the
            // Id the target holds after saving.
            await repo.AddAsync(target, ct);
            await repo.SaveAsync(ct);
            return Results.Created($"/bff/deployment-targets/{target.Id}", MapTargetResponse(target));
        });

        // Partial update: a null field in the request leaves the stored value alone. Validation
        // and config encryption run against the target's type after any type change in this same
        // request.
        group.MapPut("/deployment-targets/{id:guid}", async (
            Guid id,
            UpdateDeploymentTargetRequest req,
            IDeploymentTargetRepository repo,
            IPublicCertificateRepository publicCerts,
            ICertificateRepository internalCerts,
            IDataProtectionProvider dp,
            CancellationToken ct) =>
        {
            // Missing target gives 404 before any field is touched.
            var target = await repo.GetByIdAsync(id, ct);
            if (target is null) return Results.NotFound();

            // Only a non-null name replaces the stored one, and it is trimmed the same way as on
            // create.
            if (req.Name is not null) target.Name = req.Name.Trim();
            // A type string that doesn't parse is ignored and the current type is kept. Parsed
            // Fortinet and SophosXg values are folded to their stored forms, the same as on
            // create.
            if (req.Type is not null && Enum.TryParse<DeploymentTargetType>(req.Type, ignoreCase: true, out var newType))
                target.Type = newType == DeploymentTargetType.Fortinet ? DeploymentTargetType.FortiGateFirewall
                            : newType == DeploymentTargetType.SophosXg ? DeploymentTargetType.SophosFirewall
                            : newType;
            if (req.ConfigJson is not null)
            {
                // Validated against target.Type, which already reflects any type change above.
                // Switching an IIS target's type therefore skips the site check.
                var typeError = ValidateTypeSpecificConfig(target.Type, req.ConfigJson);
                if (typeError is not null) return Results.BadRequest(typeError);

                try
                {
                    // The client-certificate kinds are read from the currently stored config
                    // before it is overwritten, because the new request config may not carry them.
                    bool isLoadMaster = target.Type == DeploymentTargetType.Kemp;
                    var preservePfxKinds = isLoadMaster ? KempClientCertKinds.Detect(target.ConfigJson) : null;

                    // Only a CredentialId sent in this request relaxes the required-secret checks.
                    // Already-encrypted values coming back from the edit form pass through
                    // unchanged because of the protected-payload prefix check.
                    target.ConfigJson = EncryptConfigCredentials(req.ConfigJson, target.Type, dp, req.CredentialId.HasValue);

                    // Writes the preserved kinds onto the newly encrypted config, so a target of
                    // that type keeps its client-certificate metadata across edits.
                    if (isLoadMaster && preservePfxKinds is not null)
                        target.ConfigJson = KempClientCertKinds.StampEncryptedPfxKinds(target.ConfigJson, preservePfxKinds);
                }
                catch (Exception ex) { return Results.BadRequest($"Invalid config: {ex.Message}"); }
            }
            if (req.IsEnabled.HasValue) target.IsEnabled = req.IsEnabled.Value;
            // RemoveOldCertFromStore only has meaning for an IIS target (it drives
            // IIS ReplaceAll), so it's never applied to other target types.
            if (target.Type == DeploymentTargetType.Iis && req.RemoveOldCertFromStore.HasValue)
                target.RemoveOldCertFromStore = req.RemoveOldCertFromStore.Value;

            // A credential always wins over the credential fields.
            ApplyCredentialUpdate(target, req);

            // Replaced only when sent. There is no way to clear it through this endpoint, because
            // null means "leave as is".
            if (req.LastDiscoveryJson is not null) target.LastDiscoveryJson = req.LastDiscoveryJson;

            // The schedule is validated after the other fields have been assigned. A 400 here
            // returns before SaveAsync runs.
            var scheduleError = ValidateSchedule(req.Schedule);
            if (scheduleError is not null) return Results.BadRequest(scheduleError);
            ApplySchedule(target, req.Schedule);

            // Binding to an issued certificate takes priority over PublicCertId. Either branch
            // clears the other id, so a target never points at both.
            if (req.InternalCertId.HasValue)
            {
                var issued = await internalCerts.GetByIdAsync(req.InternalCertId.Value, ct);
                if (issued is null) return Results.BadRequest($"Certificate {req.InternalCertId.Value} not found.");
                target.IssuedCertificateId = issued.Id;
                target.PublicCertificateId = null;
            }
            else if (!string.IsNullOrWhiteSpace(req.PublicCertId))
            {
                // PublicCertId arrives as a string. A blank value is skipped entirely, while a
                // non-blank value that isn't a GUID returns 400.
                if (!Guid.TryParse(req.PublicCertId, out var publicCertId))
                    return Results.BadRequest("Invalid PublicCertId.");
                var cert = await publicCerts.GetByIdAsync(publicCertId, ct);
                if (cert is null) return Results.BadRequest($"Public certificate {publicCertId} not found.");
                target.PublicCertificateId = cert.Id;
                target.IssuedCertificateId = null;
            }

            // The UTC timestamp is stamped on every successful update, even when no field actually
            // changed.
            target.UpdatedAt = DateTime.UtcNow;
            await repo.SaveAsync(ct);
            return Results.Ok(MapTargetResponse(target));
        });

        // Deletes the target. The response is 204 on success and 404 when the id is unknown.
        group.MapDelete("/deployment-targets/{id:guid}", async (
            Guid id,
            IDeploymentTargetRepository repo,
            CancellationToken ct) =>
        {
            var target = await repo.GetByIdAsync(id, ct);
            if (target is null) return Results.NotFound();
            // Delete doesn't call SaveAsync here, unlike create and update, so persistence depends
            // on DeleteAsync.
            await repo.DeleteAsync(target, ct);
            return Results.NoContent();
        });

        // ── Credentials (centrally managed deployment connections) ───

        group.MapGet("/credentials", async (IDeploymentCredentialRepository repo, CancellationToken ct) =>
        {
            // Lists shared credentials. Their ConfigJson comes back with the secret fields still
            // encrypted.
            var creds = await repo.GetAllAsync(ct);
            return Results.Ok(creds.Select(MapCredentialResponse));
        });

        group.MapGet("/credentials/{id:guid}", async (Guid id, IDeploymentCredentialRepository repo, CancellationToken ct) =>
        {
            // Single-credential read: 404 when missing, otherwise the same projection as the list.
            var c = await repo.GetByIdAsync(id, ct);
            return c is null ? Results.NotFound() : Results.Ok(MapCredentialResponse(c));
        });

        // Create path: require a name, parse the credential type, encrypt only the fields in
        // CredentialSecretFields, then persist.
        group.MapPost("/credentials", async (
            CreateCredentialRequest req,
            IDeploymentCredentialRepository repo,
            IDataProtectionProvider dp,
            CancellationToken ct) =>
        {
            // A name made only of whitespace counts as missing. Target creation does not make this
            // check on its Name.
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest("Name is required.");
            // Case-insensitive parse against DeploymentCredentialType. An unknown value returns
            // 400 with the value echoed back.
            if (!Enum.TryParse<DeploymentCredentialType>(req.CredentialType, ignoreCase: true, out var type))
                return Results.BadRequest($"Unknown credential type '{req.CredentialType}'.");

            string encryptedConfig;
            // A config that isn't a JSON object, or a secret field whose value isn't a string,
            // throws. That becomes a 400 "Invalid config" response.
            try { encryptedConfig = EncryptCredentialSecrets(req.ConfigJson, dp); }
            catch (Exception ex) { return Results.BadRequest($"Invalid config: {ex.Message}"); }

            var cred = new DeploymentCredential
            {
                Name = req.Name.Trim(),
                Description = req.Description,
                CredentialType = type,
                ConfigJson = encryptedConfig,
            };
            // Staged and then saved. The Created location uses the Id the credential holds after
            // saving.
            await repo.AddAsync(cred, ct);
            await repo.SaveAsync(ct);
            return Results.Created($"/bff/credentials/{cred.Id}", MapCredentialResponse(cred));
        });

        // Updates a credential. Name and ConfigJson change only when sent, but Description is
        // always replaced.
        group.MapPut("/credentials/{id:guid}", async (
            Guid id,
            UpdateCredentialRequest req,
            IDeploymentCredentialRepository repo,
            IDataProtectionProvider dp,
            CancellationToken ct) =>
        {
            var cred = await repo.GetByIdAsync(id, ct);
            if (cred is null) return Results.NotFound();

            if (req.Name is not null) cred.Name = req.Name.Trim();
            // Assigned without a null check, so leaving Description out of the request clears it.
            cred.Description = req.Description;
            if (req.ConfigJson is not null)
            {
                // Secrets already in protected form, such as those echoed back by the edit form,
                // stay as they are. Only new plaintext values are encrypted.
                try { cred.ConfigJson = EncryptCredentialSecrets(req.ConfigJson, dp); }
                catch (Exception ex) { return Results.BadRequest($"Invalid config: {ex.Message}"); }
            }
            cred.UpdatedAt = DateTime.UtcNow;

            // Targets that reference this credential pick up the change through the overlay at
            // connect time; their own rows aren't touched here.
            await repo.SaveAsync(ct);
            return Results.Ok(MapCredentialResponse(cred));
        });

        group.MapDelete("/credentials/{id:guid}", async (
            Guid id,
            IDeploymentCredentialRepository repo,
            CancellationToken ct) =>
        {
            // Deletes the credential. Targets still referencing its id are not touched by this
            // handler.
            var cred = await repo.GetByIdAsync(id, ct);
            if (cred is null) return Results.NotFound();
            await repo.DeleteAsync(cred, ct);
            return Results.NoContent();
        });

        // ── Deployment actions ──────────────────────────────────────────────

        group.MapPost("/deployment-targets/{id:guid}/deploy", async (
            Guid id,
            IDeploymentService deployment,
            CancellationToken ct) =>
        {
            // Runs one target's deployment with a Manual trigger and returns the run summary and
            // per-target results in a single response.
            try
            {
                // The returned run is projected directly, so the caller sees Status as the enum
                // name plus any error text and notes.
                var run = await deployment.StartDeployTargetAsync(id, DeploymentTrigger.Manual, ct);
                return Results.Ok(new
                {
                    RunId = run.Id,
                    Succeeded = run.Succeeded,
                    StartedAt = run.StartedAt,
                    CompletedAt = run.CompletedAt,
                    Results = run.TargetResults.Select(r => new
                    {
                        TargetId = r.DeploymentTargetId,
                        Status = r.Status.ToString(),
                        r.ErrorMessage,
                        r.Notes,
                    }),
                });
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is treated as a request that can't be processed, such
                // as a target that can't be deployed, and maps to 422 with the exception's
                // message.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
            catch (Exception ex)
            {
                // Any other failure maps to 502, on the assumption that the remote side of the
                // deployment failed.
                return Results.Problem($"Deployment failed: {ex.Message}", statusCode: StatusCodes.Status502BadGateway);
            }
        });

        // Tests connectivity with unsaved form values. Nothing is persisted, and config errors
        // come back as Ok=false in a 200 response rather than as a 400.
        group.MapPost("/deployment-targets/test-connection", async (
            TestConnectionRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IDeploymentConnectivityService connectivity,
            CancellationToken ct) =>
        {
            if (!Enum.TryParse<DeploymentTargetType>(req.Type, ignoreCase: true, out var type))
                return Results.BadRequest($"Unknown type '{req.Type}'.");

            string encryptedConfig;
            // With a credential selected, the entered config isn't encrypted here. The
            // credential's stored, already-encrypted secrets are overlaid onto it instead.
            if (req.CredentialId is { } credId)
            {
                var cred = await credRepo.GetByIdAsync(credId, ct);
                // A missing credential is a soft failure, so the form can show the message beside
                // the connection fields.
                if (cred is null) return Results.Ok(new { Ok = false, Message = "Selected credential not found." });
                encryptedConfig = DeploymentCredentialOverlay.Apply(req.ConfigJson, cred.ConfigJson);
            }
            else
            {
                // Called without the credential flag, so the required-password checks apply in
                // full on this path.
                try { encryptedConfig = EncryptConfigCredentials(req.ConfigJson, type, dp); }
                catch (Exception ex) { return Results.Ok(new { Ok = false, Message = $"Invalid config: {ex.Message}" }); }
            }
            // The WinRM-based Windows types may need the server to trust the host before NTLM
            // authentication can succeed.
            if (type is DeploymentTargetType.Iis or DeploymentTargetType.WindowsCertStore
                        or DeploymentTargetType.PowerShell or DeploymentTargetType.Adfs or DeploymentTargetType.AdfsWebProxy
                        or DeploymentTargetType.RdWebAccess or DeploymentTargetType.RdGateway or DeploymentTargetType.RdsBroker
                        or DeploymentTargetType.SqlServer or DeploymentTargetType.RdSessionHost)
            {
                // Host and port come from the encrypted config. An unparseable config yields ("",
                // 0), and EnsureWinRmTrustedHost returns early for an empty host.
                var (host, port) = ExtractWinRmHostAndPort(encryptedConfig, type);
                // Port 5986 is skipped and every other port triggers the TrustedHosts update. The
                // update runs synchronously before the test, so the test sees the new list.
                if (port != 5986) EnsureWinRmTrustedHost(host);
            }
            // The connectivity service receives the config with its secrets encrypted, so it must
            // be able to unprotect them with the same purpose.
            var (ok, message) = await connectivity.TestConnectionAsync(type, encryptedConfig, ct);
            return Results.Ok(new { Ok = ok, Message = message });
        });

        group.MapPost("/deployment-targets/iis/discover", async (
            IisDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IDeploymentConnectivityService connectivity,
            CancellationToken ct) =>
        {
            // Resolves the config the same way ResolveDiscoverConfigAsync does, but inline. On
            // failure it also returns an empty Sites array, which keeps the response shape stable
            // for the form.
            string configJson;
            if (req.CredentialId is { } credId)
            {
                var cred = await credRepo.GetByIdAsync(credId, ct);
                if (cred is null) return Results.Ok(new { Ok = false, Message = "Selected credential not found.", Sites = Array.Empty<object>() });
                configJson = DeploymentCredentialOverlay.Apply(req.ConfigJson, cred.ConfigJson);
            }
            else
            {
                try { configJson = EncryptConfigCredentials(req.ConfigJson, DeploymentTargetType.Iis, dp); }
                catch (Exception ex) { return Results.Ok(new { Ok = false, Message = $"Invalid config: {ex.Message}", Sites = Array.Empty<object>() }); }
            }

            try
            {
                // Each returned binding is flattened into site, protocol, IP, port and host
                // header, and the message carries the binding count. For example, three bindings
                // give "Found 3 binding(s).".
                var bindings = await connectivity.DiscoverIisAsync(configJson, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    Message = $"Found {bindings.Count} binding(s).",
                    Sites = bindings.Select(b => new
                    {
                        b.Site,
                        b.Protocol,
                        b.Ip,
                        b.Port,
                        b.HostHeader,
                    }),
                });
            }
            catch (Exception ex)
            {
                // Hosts without IIS surface as a soft failure so the UI can nudge
                // the user to type the site name instead.
                return Results.Ok(new { Ok = false, Message = ex.Message, Sites = Array.Empty<object>() });
            }
        });

        // Splunk discovery — reports each TLS surface (web, HEC, management)
        // so the form can be auto-filled.
        group.MapPost("/deployment-targets/splunk/discover", async (
            SplunkDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IDeploymentConnectivityService connectivity,
            CancellationToken ct) =>
        {
            // Inline config resolution with Splunk as the encryption type. A missing credential
            // and an invalid config both return Ok=false.
            string configJson;
            if (req.CredentialId is { } credId)
            {
                var cred = await credRepo.GetByIdAsync(credId, ct);
                if (cred is null) return Results.Ok(new { Ok = false, Message = "Selected credential not found." });
                configJson = DeploymentCredentialOverlay.Apply(req.ConfigJson, cred.ConfigJson);
            }
            else
            {
                try { configJson = EncryptConfigCredentials(req.ConfigJson, DeploymentTargetType.Splunk, dp); }
                catch (Exception ex) { return Results.Ok(new { Ok = false, Message = $"Invalid config: {ex.Message}" }); }
            }

            try
            {
                // Each surface goes through SplunkSurface, so a surface that wasn't found
                // serializes as null instead of an empty object.
                var s = await connectivity.DiscoverSplunkAsync(configJson, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    Message = "Discovery complete.",
                    Web = SplunkSurface(s.Web),
                    Hec = SplunkSurface(s.Hec),
                    Mgmt = SplunkSurface(s.Mgmt),
                    MgmtRequireClientCert = s.MgmtRequireClientCert,
                    MgmtPort = s.MgmtPort,
                    MgmtKvStoreBlock = s.MgmtKvStoreBlock,
                    ResolvedSplunkHome = s.ResolvedSplunkHome,
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        group.MapPost("/deployment-targets/sql/discover", async (
            WindowsDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IDeploymentConnectivityService connectivity,
            CancellationToken ct) =>
        {
            // The shared helper returns either a config or an error message, never both.
            var (configJson, configError) = await ResolveDiscoverConfigAsync(
                req.ConfigJson, req.CredentialId, DeploymentTargetType.SqlServer, dp, credRepo, ct);

            if (configError is not null) return Results.Ok(new { Ok = false, Message = configError });

            try
            {
                // The null-forgiving operator holds because the helper returns null ConfigJson
                // only together with an error, and that case already returned above.
                var result = await connectivity.DiscoverSqlServerAsync(configJson!, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    Instances = result.Instances.Select(i => new
                    {
                        i.InstanceName,
                        i.ServiceName,
                        i.ServiceAccount,
                        i.ServiceState,
                        i.CurrentThumbprint,
                        i.ForceEncryption,
                        i.Version,
                    }),
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        group.MapPost("/deployment-targets/adfs/discover", async (
            WindowsDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IDeploymentConnectivityService connectivity,
            CancellationToken ct) =>
        {
            // Only the exact name "AdfsWebProxy", compared without regard to case, selects the
            // proxy type. Any other value, including null, is treated as the main federation
            // server type.
            var targetType = string.Equals(req.Type, "AdfsWebProxy", StringComparison.OrdinalIgnoreCase)
                ? DeploymentTargetType.AdfsWebProxy
                : DeploymentTargetType.Adfs;

            // The chosen type decides which config shape is deserialized and which password rules
            // apply while encrypting.
            var (configJson, configError) = await ResolveDiscoverConfigAsync(
                req.ConfigJson, req.CredentialId, targetType, dp, credRepo, ct);

            if (configError is not null) return Results.Ok(new { Ok = false, Message = configError });

            try
            {
                // A single response reports the service name, ports, service state, farm role,
                // proxy detection and each SSL binding as a host:port and thumbprint pair.
                var result = await connectivity.DiscoverAdfsAsync(configJson!, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    result.FederationServiceName,
                    result.HttpsPort,
                    result.ServiceAccount,
                    result.ServiceState,
                    result.FarmRole,
                    ServiceCommsThumbprint = result.ServiceCommunicationsThumbprint,
                    result.AdfsModulePresent,
                    result.ProxyRoleDetected,
                    SslBindings = result.SslBindings.Select(b => new { b.HostPort, b.Thumbprint }),
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        // Remote Desktop Services discovery — reports the deployment broker,
        // the local roles and the certificate bound to each role.
        group.MapPost("/deployment-targets/rds/discover", async (
            WindowsDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IDeploymentConnectivityService connectivity,
            CancellationToken ct) =>
        {
            // This parse is case-sensitive, unlike the others in this file, and any value that
            // parses is used as it is. A missing or unrecognised value falls back to
            // RdWebAccess.
            var targetType = Enum.TryParse<DeploymentTargetType>(req.Type, out var t)
                ? t
                : DeploymentTargetType.RdWebAccess;

            var (configJson, configError) = await ResolveDiscoverConfigAsync(
                req.ConfigJson, req.CredentialId, targetType, dp, credRepo, ct);

            if (configError is not null) return Results.Ok(new { Ok = false, Message = configError });

            try
            {
                // The target type is passed on to the discovery call as well, not only used for
                // encryption.
                var result = await connectivity.DiscoverRdsAsync(targetType, configJson!, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    DeploymentBroker = result.DeploymentBroker,
                    LocalRoles = result.LocalRoles,
                    SessionHostThumbprint = result.SessionHostThumbprint,
                    GatewayThumbprint = result.GatewayThumbprint,
                    Note = result.Note,
                    Roles = result.Roles.Select(r => new { r.Role, r.Level, r.Subject, r.Thumbprint, r.ExpiresOn }),
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        group.MapPost("/deployment-targets/fortinet/discover", async (
            FortinetDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IFortinetDiscoveryService discovery,
            CancellationToken ct) =>
        {
            // Always resolved as the Fortinet type, so encryption uses the
            // FortinetDeploymentConfig shape whatever the appliance turns out to be.
            var (configJson, configError) = await ResolveDiscoverConfigAsync(
                req.ConfigJson, req.CredentialId, DeploymentTargetType.Fortinet, dp, credRepo, ct);

            if (configError is not null) return Results.Ok(new { Ok = false, Message = configError });

            try
            {
                // The result includes a warning field, which discovery fills when the appliance
                // doesn't match the chosen target type.
                var result = await discovery.DiscoverAsync(configJson!, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    Platform = result.Platform.ToString(),
                    result.Version,
                    result.Hostname,
                    result.ManagementCertificate,
                    result.ManagementCertCommand,
                    result.CertificateConfigPath,
                    result.CertificateNames,
                    result.WrongTargetTypeWarning,
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        group.MapPost("/deployment-targets/kemp/discover", async (
            KempDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IKempDiscoveryService discovery,
            CancellationToken ct) =>
        {
            // Inline config resolution. In the non-credential path, Basic auth requires a username
            // and password, and certificate auth requires a PFX.
            string configJson;
            if (req.CredentialId is { } credId)
            {
                var cred = await credRepo.GetByIdAsync(credId, ct);
                if (cred is null) return Results.Ok(new { Ok = false, Message = "Selected credential not found." });
                configJson = DeploymentCredentialOverlay.Apply(req.ConfigJson, cred.ConfigJson);
            }
            else
            {
                try { configJson = EncryptConfigCredentials(req.ConfigJson, DeploymentTargetType.Kemp, dp); }
                catch (Exception ex) { return Results.Ok(new { Ok = false, Message = $"Invalid config: {ex.Message}" }); }
            }

            try
            {
                // The returned pinned thumbprint is the SHA-256 form, and the UI can copy it into
                // the target's TLS settings.
                var result = await discovery.DiscoverAsync(configJson, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    result.Version,
                    result.Serial,
                    result.Hostname,
                    PinnedThumbprint = result.PinnedThumbprintSha256,
                    result.CertificateIds,
                    VirtualServices = result.VirtualServices.Select(v => new
                    {
                        v.Address,
                        v.Port,
                        v.Protocol,
                        v.NickName,
                        v.SslEnabled,
                        v.CertFile,
                        v.Status,
                        v.IsSubVs,
                    }),
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        group.MapPost("/deployment-targets/ivanti/discover", async (
            IvantiDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IIvantiDiscoveryService discovery,
            CancellationToken ct) =>
        {
            // Inline config resolution. Without a credential, both a password and a realm name are
            // required before discovery runs.
            string configJson;
            if (req.CredentialId is { } credId)
            {
                var cred = await credRepo.GetByIdAsync(credId, ct);
                if (cred is null) return Results.Ok(new { Ok = false, Message = "Selected credential not found." });
                configJson = DeploymentCredentialOverlay.Apply(req.ConfigJson, cred.ConfigJson);
            }
            else
            {
                // The realm check in EncryptConfigCredentials applies even when a credential is
                // selected, but this path only runs when none is selected.
                try { configJson = EncryptConfigCredentials(req.ConfigJson, DeploymentTargetType.IvantiConnectSecure, dp); }
                catch (Exception ex) { return Results.Ok(new { Ok = false, Message = $"Invalid config: {ex.Message}" }); }
            }

            try
            {
                // Reports version, hostname, model and each interface with its virtual ports.
                var result = await discovery.DiscoverAsync(configJson, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    result.Version,
                    result.Hostname,
                    result.Model,
                    Interfaces = result.Interfaces.Select(i => new
                    {
                        i.Kind,
                        i.IpAddress,
                        i.Enabled,
                        i.VirtualPorts,
                    }),
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        group.MapPost("/deployment-targets/fortigate/discover", async (
            FortinetDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IFortiGateDiscoveryService discovery,
            CancellationToken ct) =>
        {
            // Same inline resolution as the other appliance endpoints, using the FortiGateFirewall
            // config shape.
            string configJson;
            if (req.CredentialId is { } credId)
            {
                var cred = await credRepo.GetByIdAsync(credId, ct);
                if (cred is null) return Results.Ok(new { Ok = false, Message = "Selected credential not found." });
                configJson = DeploymentCredentialOverlay.Apply(req.ConfigJson, cred.ConfigJson);
            }
            else
            {
                try { configJson = EncryptConfigCredentials(req.ConfigJson, DeploymentTargetType.FortiGateFirewall, dp); }
                catch (Exception ex) { return Results.Ok(new { Ok = false, Message = $"Invalid config: {ex.Message}" }); }
            }

            try
            {
                // The result covers per-VDOM SSL VPN settings and virtual IPs, so the form can
                // pick which binding to update.
                var result = await discovery.DiscoverAsync(configJson, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    result.Version,
                    result.Hostname,
                    result.MultiVdom,
                    result.ManagementCertificate,
                    result.SslVpnCertificate,
                    result.SslVpnConfigured,
                    result.CertificateNames,
                    result.Vdoms,
                    SslVpns = result.SslVpns.Select(s => new
                    {
                        s.Vdom,
                        s.Certificate,
                        s.Configured,
                    }),
                    Vips = result.Vips.Select(v => new
                    {
                        v.Name,
                        v.ExtIp,
                        v.ExtPort,
                        v.Certificate,
                        v.Vdom,
                    }),
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        group.MapPost("/deployment-targets/fortiadc/discover", async (
            FortinetDiscoverRequest req,
            IDataProtectionProvider dp,
            IDeploymentCredentialRepository credRepo,
            IFortiAdcDiscoveryService discovery,
            CancellationToken ct) =>
        {
            // Same inline resolution, using the FortiAdc config shape, where only the password is
            // encrypted.
            string configJson;
            if (req.CredentialId is { } credId)
            {
                var cred = await credRepo.GetByIdAsync(credId, ct);
                if (cred is null) return Results.Ok(new { Ok = false, Message = "Selected credential not found." });
                configJson = DeploymentCredentialOverlay.Apply(req.ConfigJson, cred.ConfigJson);
            }
            else
            {
                try { configJson = EncryptConfigCredentials(req.ConfigJson, DeploymentTargetType.FortiAdc, dp); }
                catch (Exception ex) { return Results.Ok(new { Ok = false, Message = $"Invalid config: {ex.Message}" }); }
            }

            try
            {
                // The result maps certificate groups to virtual servers, so the form can show
                // which groups are in use.
                var result = await discovery.DiscoverAsync(configJson, ct);
                return Results.Ok(new
                {
                    Ok = true,
                    result.Hostname,
                    result.ManagementCertificate,
                    result.CertificateNames,
                    CertificateGroups = result.CertificateGroups.Select(g => new
                    {
                        g.GroupName,
                        g.MemberId,
                        g.CurrentCertificate,
                        g.UsedBy,
                        g.Builtin,
                    }),
                    VirtualServers = result.VirtualServers.Select(v => new
                    {
                        v.Name,
                        v.Address,
                        v.Port,
                        v.ClientSslProfile,
                        v.CertificateGroup,
                        v.Enabled,
                    }),
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Ok = false, Message = ex.Message });
            }
        });

        // ── Verify ──────────────────────────────────────────────────────────

        group.MapPost("/deployment-targets/{id:guid}/verify", async (
            Guid id,
            IDeploymentTargetRepository repo,
            IPublicCertificateRepository publicCerts,
            IDeploymentConnectivityService connectivity,
            IDeploymentCredentialRepository credRepo,
            CancellationToken ct) =>
        {
            // Verifies that the target is serving the expected certificate, and records Verified
            // or VerifyFailed as the target's last status.
            var target = await repo.GetByIdAsync(id, ct);
            if (target is null) return Results.NotFound();

            // Without a successful deployment there's no thumbprint to compare. This returns early
            // and does not change LastStatus.
            if (string.IsNullOrWhiteSpace(target.LastDeployedThumbprint))
                return Results.Ok(new { Ok = false, Message = "No deployment has succeeded yet — nothing to verify." });

            // Only targets bound to a public certificate can detect a newer thumbprint.
            // Issued-certificate targets always compare against the last deployed one.
            PublicCertificate? publicCert = null;
            if (target.PublicCertificateId is { } publicCertId)
                publicCert = await publicCerts.GetByIdAsync(publicCertId, ct);

            // Picks the current public-certificate thumbprint when it differs from the last
            // deployed one, together with a note explaining the mismatch.
            var (certThumbprint, pendingNote) = ResolveVerificationTarget(
                target.LastDeployedThumbprint, target.LastDeployedAt,
                publicCert?.Thumbprint, publicCert?.CommonName);

            // The stored, encrypted ConfigJson is used with the shared credential's secrets laid
            // over it, as a deployment does.
            var configJson = target.CredentialId is { } credId && await credRepo.GetByIdAsync(credId, ct) is { } cred
                ? DeploymentCredentialOverlay.Apply(target.ConfigJson, cred.ConfigJson) : target.ConfigJson;
            var (ok, message) = await connectivity.VerifyDeploymentAsync(
                target.Type, configJson, certThumbprint, ct);

            if (pendingNote is not null)
            {
                // The target isn't running the latest certificate — surface that
                // explicitly and report the verify as failed.
                message = $"{pendingNote} {message}";
                // Even if the remote check succeeded against the newer thumbprint, a pending
                // deployment forces the result to a failure.
                ok = false;
            }

            // The result is persisted, so a pending certificate leaves the target marked
            // VerifyFailed until it is deployed again.
            target.LastStatus = ok ? DeploymentTargetResultStatus.Verified : DeploymentTargetResultStatus.VerifyFailed;
            target.UpdatedAt = DateTime.UtcNow;
            await repo.SaveAsync(ct);

            return Results.Ok(new { Ok = ok, Message = message });
        });

        // ── Deploy all targets belonging to a cert ──────────────────────────

        group.MapPost("/deployment-targets/deploy-all-for-cert", async (
            DeployAllForCertRequest req,
            IDeploymentService deployment,
            CancellationToken ct) =>
        {
            // Case-insensitive parse of CertSource. The error message lists the two accepted
            // names.
            if (!Enum.TryParse<CertSource>(req.Source, ignoreCase: true, out var source))
                return Results.BadRequest($"Unknown cert source '{req.Source}'. Use 'PublicCertificate' or 'IssuedCertificate'.");

            try
            {
                // Deploys every target bound to the certificate in one run. TargetCount is the
                // number of per-target results.
                var run = await deployment.StartDeployAllForCertAsync(req.CertId, source, DeploymentTrigger.Manual, ct);
                return Results.Ok(new
                {
                    RunId = run.Id,
                    Succeeded = run.Succeeded,
                    StartedAt = run.StartedAt,
                    CompletedAt = run.CompletedAt,
                    TargetCount = run.TargetResults.Count,
                    Results = run.TargetResults.Select(r => new
                    {
                        TargetId = r.DeploymentTargetId,
                        Status = r.Status.ToString(),
                        r.ErrorMessage,
                        r.Notes,
                    }),
                });
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is mapped to a problem response here. Unlike the
                // single-target deploy, other exceptions are not caught.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
        });

        // ── Run history ──────────────────────────────────────────────────────

        group.MapGet("/deployment-runs", async (
            IDeploymentRunRepository repo,
            int? limit,
            CancellationToken ct) =>
        {
            // Defaults to the 50 most recent runs when no limit query value is given. An explicit
            // value, even 0, is passed through as it is.
            var runs = await repo.GetAllAsync(limit ?? 50, ct);
            return Results.Ok(runs.Select(MapRunResponse));
        });

        group.MapGet("/deployment-runs/{id:guid}", async (
            Guid id,
            IDeploymentRunRepository repo,
            CancellationToken ct) =>
        {
            var run = await repo.GetByIdAsync(id, ct);
            return run is null ? Results.NotFound() : Results.Ok(MapRunResponse(run));
        });

        group.MapGet("/deployment-runs/by-target/{targetId:guid}", async (
            Guid targetId,
            int? limit,
            IDeploymentRunRepository repo,
            CancellationToken ct) =>
        {
            // Same default of 50 runs, filtered to runs that include this target.
            var runs = await repo.GetByTargetIdAsync(targetId, limit ?? 50, ct);
            return Results.Ok(runs.Select(MapRunResponse));
        });

        group.MapGet("/deployment-runs/by-cert/{certId:guid}", async (
            Guid certId,
            string? source,
            IDeploymentRunRepository repo,
            CancellationToken ct) =>
        {
            IReadOnlyList<DeploymentRun> runs;
            // Only "IssuedCertificate", compared without regard to case, queries
            // issued-certificate runs. Any other source value, including none, queries
            // public-certificate runs.
            if (string.Equals(source, "IssuedCertificate", StringComparison.OrdinalIgnoreCase))
                runs = await repo.GetByIssuedCertAsync(certId, ct);
            else
                runs = await repo.GetByPublicCertAsync(certId, ct);
            return Results.Ok(runs.Select(MapRunResponse));
        });

        // Returns sensible default config JSON for a given deployment type

        group.MapGet("/deployment-targets/config-schema/{type}", (string type) =>
        {
            if (!Enum.TryParse<DeploymentTargetType>(type, ignoreCase: true, out var t))
                return Results.BadRequest($"Unknown type '{type}'.");

            // Returns a starter config for the form with placeholder hosts and empty secret
            // fields. Types without a case here get an empty object.
            object defaultConfig = t switch
            {
                DeploymentTargetType.Iis => new IisDeploymentConfig
                {
                    Host = "server.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                    SiteName = "Default Web Site",
                },
                DeploymentTargetType.WindowsCertStore => new WindowsCertStoreDeploymentConfig
                {
                    Host = "server.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                },
                DeploymentTargetType.Adfs => new AdfsDeploymentConfig
                {
                    Host = "adfs.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                },
                DeploymentTargetType.AdfsWebProxy => new AdfsWebProxyDeploymentConfig
                {
                    Host = "wap.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                },
                DeploymentTargetType.RdWebAccess
                or DeploymentTargetType.RdGateway
                or DeploymentTargetType.RdsBroker => new RdsDeploymentConfig
                {
                    Host = "rds.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                },
                DeploymentTargetType.LinuxFile => new LinuxFileDeploymentConfig
                {
                    Host = "linux-server.example.com",
                    Username = "deploy",
                    CertPath = "/etc/ssl/certs/example.pem",
                    KeyPath = "/etc/ssl/private/example.key",
                    ReloadCommand = "systemctl reload nginx",
                },
                DeploymentTargetType.SshCommand => new SshCommandDeploymentConfig
                {
                    Host = "linux-server.example.com",
                    Username = "deploy",
                    Script = "#!/bin/bash\necho \"$TELDABEX_CERT_PEM\" > /etc/ssl/cert.pem",
                },
                DeploymentTargetType.PowerShell => new PowerShellDeploymentConfig
                {
                    Host = "server.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                    Script = "# $CertPem, $KeyPem, $PfxBase64, $Thumbprint are available\nWrite-Host $Thumbprint",
                },
                DeploymentTargetType.Webhook => new WebhookDeploymentConfig
                {
                    Url = "https://loadbalancer.example.com/api/certificate",
                },
                DeploymentTargetType.FortiGateFirewall => new FortiGateFirewallDeploymentConfig
                {
                    Host = "fortigate.example.com",
                    Username = "admin",
                    CertificateName = "teldabex-cert",
                    UpdateManagementCert = true,
                },
                DeploymentTargetType.FortiAdc => new FortiAdcDeploymentConfig
                {
                    Host = "fortiadc.example.com",
                    Port = 443,
                    Username = "admin",
                    IdentifierTemplate = "{basename}-{NotAfter:yyyyMMdd}",
                },
                DeploymentTargetType.Fortinet => new FortinetDeploymentConfig
                {
                    Host = "fortianalyzer.example.com",
                    Username = "admin",
                    CertificateName = "teldabex-cert",
                    ConfigPath = "system certificate local",
                },
                DeploymentTargetType.Kemp => new KempLoadMasterDeploymentConfig
                {
                    Host = "loadmaster.example.com",
                    Port = 443,
                    AuthMode = KempAuthMode.Basic,
                    Username = "api-teldabex",
                    TlsMode = KempTlsMode.SystemCaBundle,
                    Strategy = KempDeploymentStrategy.AddNewRekeyHttpEnableAdd,
                },
                DeploymentTargetType.SyvanexAutologonManager => new SyvanexAutologonManagerDeploymentConfig
                {
                    Host = "logonsentry.example.com",
                    Port = 443,
                    EncryptedAdminToken = "",
                    SkipTlsVerification = true,
                },
                DeploymentTargetType.SqlServer => new SqlServerDeploymentConfig
                {
                    Host = "sql.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                    InstanceName = "MSSQLSERVER",
                },
                DeploymentTargetType.RdSessionHost => new RdSessionHostDeploymentConfig
                {
                    Host = "rdsh01.example.com",
                    Username = @"DOMAIN\svc-teldabex",
                    EncryptedPassword = "",
                    RequireTls = false,
                },
                _ => new { }
            };

            // The config object is serialized directly. Its property names follow the app's JSON
            // options, not DeploymentConfigSerializer.
            return Results.Ok(defaultConfig);
        });
    }

    /// <summary>
    /// Re-encrypts any plaintext secrets left in stored deployment target configs.
    /// </summary>
    public static async Task ReEncryptDeploymentCredentialsAsync(IServiceProvider services)
    {
        // Resolved from the given provider, which has to be able to supply scoped repositories; a
        // startup scope is the usual source.
        var repo = services.GetRequiredService<IDeploymentTargetRepository>();
        var dp = services.GetRequiredService<IDataProtectionProvider>();
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(BffDeploymentEndpoints));

        // Every stored target passes through EncryptConfigCredentials. Values already in protected
        // form are kept, so running this more than once is harmless.
        var targets = await repo.GetAllAsync(CancellationToken.None);
        foreach (var target in targets)
        {
            try
            {
                // The target's own CredentialId decides whether required secrets may be absent, so
                // targets that use a credential don't fail the password checks.
                target.ConfigJson = EncryptConfigCredentials(target.ConfigJson, target.Type, dp, target.CredentialId.HasValue);
            }
            catch (Exception ex)
            {
                // One bad target is logged and left unchanged, and the loop carries on with the
                // rest.
                logger.LogWarning(ex, "Could not re-encrypt credentials for deployment target {TargetId}.", target.Id);
            }
        }

        // A single save at the end commits every target that was re-encrypted successfully.
        await repo.SaveAsync(CancellationToken.None);
    }

    /// <summary>
    /// Picks the thumbprint a verify should compare against. When the target's
    /// public certificate now has a different thumbprint than the one last
    /// deployed, that current thumbprint is compared and <see cref="PendingNote"/>
    /// explains that the target hasn't been deployed with it yet.
    /// </summary>
    /// <param name="CertThumbprint">Thumbprint verify should compare — the current one, or the deployed one when nothing changed / none is attached.</param>
    /// <param name="PendingNote">Non-null when the target is pointed at a different cert than the one last deployed.</param>
    internal static (string? CertThumbprint, string? PendingNote) ResolveVerificationTarget(
        string? lastDeployedThumbprint, DateTime? lastDeployedAt,
        string? currentThumbprint, string? currentCommonName)
    {
        // No current thumbprint (no public certificate, or one without a thumbprint) or a match
        // ignoring case means nothing is pending. The last deployed thumbprint is verified.
        if (string.IsNullOrWhiteSpace(currentThumbprint)
            || string.Equals(currentThumbprint, lastDeployedThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return (lastDeployedThumbprint, null);
        }

        var name = string.IsNullOrWhiteSpace(currentCommonName) ? "its certificate" : $"'{currentCommonName}'";
        var pending = $"This target is pointed at {name} ({Short(currentThumbprint)}), which it has never " +
                      $"deployed — the last successful deployment was {Short(lastDeployedThumbprint)}" +
                      (lastDeployedAt is { } when ? $" on {when:yyyy-MM-dd}" : "") +
                      ". Deploy the target to bring it up to date.";
        // The current thumbprint is returned, so the remote check looks for the certificate that
        // should be there.
        return (currentThumbprint, pending);
    }

    /// <summary>
    /// The 402 answer for a create refused by a licence cap, carrying the upgrade message from
    /// ILicenseUsageService.Allows.
    /// </summary>
    private static IResult UpsellResult(string? upsell) =>
        Results.Problem(
            upsell,
            statusCode: StatusCodes.Status402PaymentRequired,
            title: "License limit reached",
            type: "https://product.example/errors/feature-not-licensed");

    /// <summary>
    /// Shortens a thumbprint for messages. Null or blank gives "(none)", more than 12 characters
    /// gives the first 12 plus an ellipsis, and shorter values are returned unchanged.
    /// </summary>
    private static string Short(string? thumbprint) =>
        string.IsNullOrWhiteSpace(thumbprint) ? "(none)" : (thumbprint.Length > 12 ? thumbprint[..12] + "…" : thumbprint);

    /// <summary>
    /// Setting a credential wins over clearing one. ClearCredentialId is honoured only when no
    /// CredentialId is sent, and when neither is sent the link is kept.
    /// </summary>
    private static void ApplyCredentialUpdate(DeploymentTarget target, UpdateDeploymentTargetRequest req)
    {
        if (req.CredentialId.HasValue)
            target.CredentialId = req.CredentialId;
        else if (req.ClearCredentialId == true)
            target.CredentialId = null;
    }

    // Encrypts only the well-known secret fields of a standalone
    // DeploymentCredential config blob, leaving the rest as-is. Already-encrypted
    // values (rotating an unrelated field) are left untouched.
    private static string EncryptCredentialSecrets(string configJson, IDataProtectionProvider dp)
    {
        // Uses the same protector purpose as the target configs, so the overlay can copy these
        // encrypted values straight into a target config.
        var provider = dp.CreateProtector(CredentialProtectorPurpose);
        // A JSON array or scalar at the root is rejected. The exception message ends up in the 400
        // response.
        var json = (JsonNode.Parse(configJson) as JsonObject)
            ?? throw new InvalidOperationException("Credential config must be a JSON object.");

        foreach (var key in CredentialSecretFields)
        {
            // An absent key, an empty string and an already-protected value are all skipped. A
            // non-string value makes GetValue throw, which the caller reports as an invalid
            // config.
            if (json[key] is { } node && node.GetValue<string>() is { Length: > 0 } plain && !IsDataProtectionPayload(plain))
                json[key] = provider.Protect(plain);
        }

        return json.ToJsonString();
    }

    /// <summary>
    /// The projection echoes ConfigJson with its secrets encrypted, so the edit form can send them
    /// back unchanged.
    /// </summary>
    private static object MapCredentialResponse(DeploymentCredential c) => new
    {
        c.Id,
        c.Name,
        c.Description,
        CredentialType = c.CredentialType.ToString(),
        c.ConfigJson,
        c.CreatedAt,
        c.UpdatedAt,
    };

    // Adds an empty credential-supplied key only where the request omitted the key
    // entirely, so EncryptConfigCredentials' required-field checks tell "the user
    // cleared this" (empty value present) apart from "a credential supplies it"
    // (key absent). Never overwrites a key the user filled in.
    private static string EnsureCredentialKeys(string configJson)
    {
        // Malformed JSON or a non-object root returns the input untouched. The typed deserializer
        // that runs next then reports the real error.
        try
        {
            if (JsonNode.Parse(configJson) is not JsonObject json) return configJson;
            foreach (var key in CredentialSuppliedFields)
            {
                // json[key] is null for both a missing key and an explicit JSON null, so both
                // become "". A filled value, including an empty string the user sent, stays as it
                // is.
                if (json[key] is null) json[key] = string.Empty;
            }
            return json.ToJsonString();
        }
        catch
        {
            return configJson;
        }
    }

    /// <summary>
    /// Protects a target config's secret fields according to the type, and enforces the
    /// required-secret rules unless credentialSupplied is true. The config round-trips through the
    /// typed record, so unknown fields may not survive.
    /// </summary>
    private static string EncryptConfigCredentials(string configJson, DeploymentTargetType type, IDataProtectionProvider dp, bool credentialSupplied = false)
    {
        // One protector serves every case. Values already starting with the payload prefix are
        // kept, which keeps the method idempotent.
        var protector = dp.CreateProtector(CredentialProtectorPurpose);
        // Must run before the typed deserialize, so the credential-supplied fields exist as empty
        // strings and not as missing keys.
        if (credentialSupplied) configJson = EnsureCredentialKeys(configJson);

        switch (type)
        {
            // The WinRM-based Windows types all follow one pattern. The password is required
            // unless a credential supplies it, and a non-empty value that isn't yet protected is
            // encrypted.
            case DeploymentTargetType.Iis:
                var iis = DeploymentConfigSerializer.Deserialize<IisDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(iis.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for IIS targets.");
                // An empty password is only possible here when a credential is supplied, and it is
                // serialized back as empty, not encrypted.
                var encryptedEncryptedPassword = !string.IsNullOrEmpty(iis.EncryptedPassword) && !IsDataProtectionPayload(iis.EncryptedPassword)
                    ? protector.Protect(iis.EncryptedPassword)
                    : iis.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(iis with { EncryptedPassword = encryptedEncryptedPassword });

            case DeploymentTargetType.WindowsCertStore:
                var wcs = DeploymentConfigSerializer.Deserialize<WindowsCertStoreDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(wcs.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for Windows Cert Store targets.");
                var encEncryptedPassword = !string.IsNullOrEmpty(wcs.EncryptedPassword) && !IsDataProtectionPayload(wcs.EncryptedPassword)
                    ? protector.Protect(wcs.EncryptedPassword)
                    : wcs.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(wcs with { EncryptedPassword = encEncryptedPassword });

            case DeploymentTargetType.PowerShell:
                var ps = DeploymentConfigSerializer.Deserialize<PowerShellDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(ps.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for PowerShell targets.");
                var pse = !string.IsNullOrEmpty(ps.EncryptedPassword) && !IsDataProtectionPayload(ps.EncryptedPassword)
                    ? protector.Protect(ps.EncryptedPassword)
                    : ps.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(ps with { EncryptedPassword = pse });

            case DeploymentTargetType.Adfs:
                var adfs = DeploymentConfigSerializer.Deserialize<AdfsDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(adfs.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for AD FS targets.");
                var adfsE = !string.IsNullOrEmpty(adfs.EncryptedPassword) && !IsDataProtectionPayload(adfs.EncryptedPassword)
                    ? protector.Protect(adfs.EncryptedPassword)
                    : adfs.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(adfs with { EncryptedPassword = adfsE });

            case DeploymentTargetType.AdfsWebProxy:
                var adfsWap = DeploymentConfigSerializer.Deserialize<AdfsWebProxyDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(adfsWap.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for AD FS Web Proxy targets.");
                var adfsWapE = !string.IsNullOrEmpty(adfsWap.EncryptedPassword) && !IsDataProtectionPayload(adfsWap.EncryptedPassword)
                    ? protector.Protect(adfsWap.EncryptedPassword)
                    : adfsWap.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(adfsWap with { EncryptedPassword = adfsWapE });

            case DeploymentTargetType.RdWebAccess:
            case DeploymentTargetType.RdGateway:
            case DeploymentTargetType.RdsBroker:
                var rds = DeploymentConfigSerializer.Deserialize<RdsDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(rds.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for Remote Desktop Services targets.");
                var rdsE = !string.IsNullOrEmpty(rds.EncryptedPassword) && !IsDataProtectionPayload(rds.EncryptedPassword)
                    ? protector.Protect(rds.EncryptedPassword)
                    : rds.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(rds with { EncryptedPassword = rdsE });

            case DeploymentTargetType.SqlServer:
                var sql = DeploymentConfigSerializer.Deserialize<SqlServerDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(sql.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for SQL Server targets.");
                var sqlE = !string.IsNullOrEmpty(sql.EncryptedPassword) && !IsDataProtectionPayload(sql.EncryptedPassword)
                    ? protector.Protect(sql.EncryptedPassword)
                    : sql.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(sql with { EncryptedPassword = sqlE });

            case DeploymentTargetType.RdSessionHost:
                var rdsh = DeploymentConfigSerializer.Deserialize<RdSessionHostDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(rdsh.EncryptedPassword))
                    throw new InvalidOperationException("Password is required for RD Session Host targets.");
                var rdshE = !string.IsNullOrEmpty(rdsh.EncryptedPassword) && !IsDataProtectionPayload(rdsh.EncryptedPassword)
                    ? protector.Protect(rdsh.EncryptedPassword)
                    : rdsh.EncryptedPassword;
                return DeploymentConfigSerializer.Serialize(rdsh with { EncryptedPassword = rdshE });

            // The key-based types have no required-secret check. A null field stays null, and any
            // other value that isn't already protected is encrypted.
            case DeploymentTargetType.LinuxFile:
                var linux = DeploymentConfigSerializer.Deserialize<LinuxFileDeploymentConfig>(configJson);
                string? encLinuxPwd = linux.EncryptedPassword is null ? null : (IsDataProtectionPayload(linux.EncryptedPassword) ? linux.EncryptedPassword : protector.Protect(linux.EncryptedPassword));
                string? encLinuxKey = linux.EncryptedPrivateKey is null ? null : (IsDataProtectionPayload(linux.EncryptedPrivateKey) ? linux.EncryptedPrivateKey : protector.Protect(linux.EncryptedPrivateKey));
                return DeploymentConfigSerializer.Serialize(linux with
                {
                    EncryptedPassword = encLinuxPwd,
                    EncryptedPrivateKey = encLinuxKey
                });

            case DeploymentTargetType.SshCommand:
                var ssh = DeploymentConfigSerializer.Deserialize<SshCommandDeploymentConfig>(configJson);
                string? encSshPwd = ssh.EncryptedPassword is null ? null : (IsDataProtectionPayload(ssh.EncryptedPassword) ? ssh.EncryptedPassword : protector.Protect(ssh.EncryptedPassword));
                string? encSshKey = ssh.EncryptedPrivateKey is null ? null : (IsDataProtectionPayload(ssh.EncryptedPrivateKey) ? ssh.EncryptedPrivateKey : protector.Protect(ssh.EncryptedPrivateKey));
                return DeploymentConfigSerializer.Serialize(ssh with
                {
                    EncryptedPassword = encSshPwd,
                    EncryptedPrivateKey = encSshKey
                });

            case DeploymentTargetType.Splunk:
                var splunk = DeploymentConfigSerializer.Deserialize<SplunkServerDeploymentConfig>(configJson);
                string? encSplunkPwd = splunk.EncryptedPassword is null ? null : (IsDataProtectionPayload(splunk.EncryptedPassword) ? splunk.EncryptedPassword : protector.Protect(splunk.EncryptedPassword));
                string? encSplunkKey = splunk.EncryptedPrivateKey is null ? null : (IsDataProtectionPayload(splunk.EncryptedPrivateKey) ? splunk.EncryptedPrivateKey : protector.Protect(splunk.EncryptedPrivateKey));
                // The admin password uses an empty check, not a null check, so an empty admin
                // password stays empty while the other two fields follow the null rule.
                string? encSplunkAdmin = string.IsNullOrEmpty(splunk.EncryptedSplunkAdminPassword)
                    ? splunk.EncryptedSplunkAdminPassword
                    : (IsDataProtectionPayload(splunk.EncryptedSplunkAdminPassword) ? splunk.EncryptedSplunkAdminPassword : protector.Protect(splunk.EncryptedSplunkAdminPassword));
                return DeploymentConfigSerializer.Serialize(splunk with
                {
                    EncryptedPassword = encSplunkPwd,
                    EncryptedPrivateKey = encSplunkKey,
                    EncryptedSplunkAdminPassword = encSplunkAdmin,
                });

            case DeploymentTargetType.Fortinet:
                var forti = DeploymentConfigSerializer.Deserialize<FortinetDeploymentConfig>(configJson);
                string? encFortiPwd = forti.EncryptedPassword is null ? null : (IsDataProtectionPayload(forti.EncryptedPassword) ? forti.EncryptedPassword : protector.Protect(forti.EncryptedPassword));
                string? encFortiKey = forti.EncryptedPrivateKey is null ? null : (IsDataProtectionPayload(forti.EncryptedPrivateKey) ? forti.EncryptedPrivateKey : protector.Protect(forti.EncryptedPrivateKey));
                return DeploymentConfigSerializer.Serialize(forti with
                {
                    EncryptedPassword = encFortiPwd,
                    EncryptedPrivateKey = encFortiKey
                });

            case DeploymentTargetType.FortiGateFirewall:
                var fw = DeploymentConfigSerializer.Deserialize<FortiGateFirewallDeploymentConfig>(configJson);
                string? encFwPwd = fw.EncryptedPassword is null ? null : (IsDataProtectionPayload(fw.EncryptedPassword) ? fw.EncryptedPassword : protector.Protect(fw.EncryptedPassword));
                string? encFwKey = fw.EncryptedPrivateKey is null ? null : (IsDataProtectionPayload(fw.EncryptedPrivateKey) ? fw.EncryptedPrivateKey : protector.Protect(fw.EncryptedPrivateKey));
                return DeploymentConfigSerializer.Serialize(fw with
                {
                    EncryptedPassword = encFwPwd,
                    EncryptedPrivateKey = encFwKey
                });

            // Only the password is protected for this type. Any other field is serialized back as
            // the deserializer read it.
            case DeploymentTargetType.FortiAdc:
                var fadc = DeploymentConfigSerializer.Deserialize<FortiAdcDeploymentConfig>(configJson);
                string? encFadcPwd = fadc.EncryptedPassword is null ? null : (IsDataProtectionPayload(fadc.EncryptedPassword) ? fadc.EncryptedPassword : protector.Protect(fadc.EncryptedPassword));
                return DeploymentConfigSerializer.Serialize(fadc with
                {
                    EncryptedPassword = encFadcPwd
                });

            // The bearer token is optional. When present and not already protected it is
            // encrypted, and null stays null.
            case DeploymentTargetType.Webhook:
                var wh = DeploymentConfigSerializer.Deserialize<WebhookDeploymentConfig>(configJson);
                string? encBearerToken = wh.EncryptedBearerToken is null ? null : (IsDataProtectionPayload(wh.EncryptedBearerToken) ? wh.EncryptedBearerToken : protector.Protect(wh.EncryptedBearerToken));
                return DeploymentConfigSerializer.Serialize(wh with
                {
                    EncryptedBearerToken = encBearerToken
                });

            case DeploymentTargetType.Kemp:
                var lm = DeploymentConfigSerializer.Deserialize<KempLoadMasterDeploymentConfig>(configJson);
                // The auth mode decides which secret is required: Basic needs both a username and
                // a password, and every other mode needs a client-certificate PFX.
                if (lm.AuthMode == KempAuthMode.Basic)
                {
                    if (!credentialSupplied && (string.IsNullOrWhiteSpace(lm.Username) || string.IsNullOrWhiteSpace(lm.EncryptedPassword)))
                        throw new InvalidOperationException("Username and password are required for Basic authentication.");
                }
                else
                {
                    if (!credentialSupplied && string.IsNullOrWhiteSpace(lm.EncryptedClientCertPfx))
                        throw new InvalidOperationException("A client certificate (PFX) is required for client-certificate authentication.");
                }
                // String overload throws on null input, so null/empty serialize back unchanged.
                return DeploymentConfigSerializer.Serialize(lm with
                {
                    EncryptedPassword = ProtectKempSecret(lm.EncryptedPassword),
                    EncryptedClientCertPfx = ProtectKempSecret(lm.EncryptedClientCertPfx),
                    EncryptedClientCertPassword = ProtectKempSecret(lm.EncryptedClientCertPassword),
                });

            case DeploymentTargetType.SyvanexAutologonManager:
                var sam = DeploymentConfigSerializer.Deserialize<SyvanexAutologonManagerDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(sam.EncryptedAdminToken))
                    throw new InvalidOperationException("An admin token is required for Syvanex Autologon Manager targets.");
                // The admin token is required unless a credential supplies it. The static helper
                // leaves empty or already-protected values alone.
                var samTok = ProtectIfNeeded(sam.EncryptedAdminToken, protector);
                return DeploymentConfigSerializer.Serialize(sam with { EncryptedAdminToken = samTok });

            case DeploymentTargetType.IvantiConnectSecure:
                var ics = DeploymentConfigSerializer.Deserialize<IvantiConnectSecureDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(ics.EncryptedPassword))
                    throw new InvalidOperationException("A password is required for Ivanti Connect Secure targets.");
                // The realm is checked even when a credential is supplied, because a shared
                // credential doesn't provide it.
                if (string.IsNullOrWhiteSpace(ics.Realm))
                    throw new InvalidOperationException(
                        "An API realm is required for Ivanti Connect Secure targets. Create an authentication " +
                        "realm on the appliance for API access (primary auth server: Administrators, AD, LDAP, " +
                        "RADIUS or TOTP) and enter its name.");
                var icsPwd = ProtectIfNeeded(ics.EncryptedPassword, protector);
                return DeploymentConfigSerializer.Serialize(ics with { EncryptedPassword = icsPwd });

            // Encrypted under the request type SophosXg. On create, the stored type is then folded
            // to SophosFirewall, which has no case in this switch.
            case DeploymentTargetType.SophosXg:
                var soph = DeploymentConfigSerializer.Deserialize<SophosFirewallDeploymentConfig>(configJson);
                if (!credentialSupplied && string.IsNullOrWhiteSpace(soph.EncryptedPassword))
                    throw new InvalidOperationException("A password is required for Sophos Firewall targets.");
                var sophPwd = ProtectIfNeeded(soph.EncryptedPassword, protector);
                return DeploymentConfigSerializer.Serialize(soph with { EncryptedPassword = sophPwd });

            default:
                // Types without secret fields come back exactly as sent, with no parse and no
                // validation.
                return configJson;
        }

        // Static local helper that takes the protector explicitly. The Kemp variant below captures
        // it from the enclosing method, and both apply the same rule.
        static string? ProtectIfNeeded(string? value, IDataProtector p) =>
            string.IsNullOrEmpty(value) || IsDataProtectionPayload(value) ? value : p.Protect(value);

        string? ProtectKempSecret(string? v) =>
            string.IsNullOrEmpty(v) || IsDataProtectionPayload(v) ? v : protector.Protect(v);
    }

    /// <summary>
    /// The check is an ordinal prefix match, not a real unprotect. Any value that starts with this
    /// prefix is treated as already encrypted and is never protected again.
    /// </summary>
    private static bool IsDataProtectionPayload(string value) =>
        value.StartsWith("CfDJ8", StringComparison.Ordinal);

    /// <summary>
    /// Adds the host to the current user's WinRM TrustedHosts list. Required when the
    /// target is specified by IP address: Windows only sends NTLM credentials to WinRM
    /// hosts on the same subnet by default, so cross-subnet/IP-address connections fail
    /// with 401 Unauthorized until the host is trusted. Waits up to 10 s for the update.
    /// No-op on non-Windows or when the host is already trusted.
    /// </summary>
    internal static void EnsureWinRmTrustedHost(string host, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        // Only Windows has the WSMan TrustedHosts store. Elsewhere this returns immediately.
        if (!OperatingSystem.IsWindows()) return;
        if (string.IsNullOrWhiteSpace(host)) return;

        // The host is pasted into the script, so only alphanumerics, dots, hyphens
        // and wildcards — the characters valid in TrustedHosts entries — are accepted.
        if (!System.Text.RegularExpressions.Regex.IsMatch(host, @"^[\w.\-\*]+$"))
        {
            logger?.LogWarning("EnsureWinRmTrustedHost: skipping invalid host value '{Host}'.", host);
            return;
        }

        try
        {
            // The script reads the comma-separated list, drops blank entries, appends the host
            // only when absent, and prints ADDED or EXISTS so the log shows which happened.
            const string script =
"""
$path    = 'WSMan:\localhost\Client\TrustedHosts'
$current = (Get-Item $path -ErrorAction SilentlyContinue).Value
if ($null -eq $current) { $current = '' }
$hosts   = @($current -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ -ne '' })
if ($hosts -notcontains 'WINRM_HOST') {
    $hosts += 'WINRM_HOST'
    Set-Item $path -Value ($hosts -join ',') -Force
    Write-Output 'ADDED'
} else {
    Write-Output 'EXISTS'
}
""";
            // Plain text substitution into the script, which is why the regex check above runs
            // first.
            var hostScript = script.Replace("WINRM_HOST", host);

            // -EncodedCommand takes Base64 of the UTF-16LE script bytes (Encoding.Unicode), which
            // avoids quoting the script's quotes and newlines on the command line.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -EncodedCommand " +
                            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(hostScript)),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // Both streams are read to the end before the wait, so the child can't block on a full
            // pipe. The 10-second wait then bounds only the exit after output closes.
            using var proc = System.Diagnostics.Process.Start(psi)!;
            var stdout = proc.StandardOutput.ReadToEnd().Trim();
            var stderr = proc.StandardError.ReadToEnd().Trim();
            proc.WaitForExit(10_000);

            // Any stderr output is logged as a warning. Otherwise the script's ADDED or EXISTS
            // marker is logged at information level.
            if (!string.IsNullOrEmpty(stderr))
                logger?.LogWarning("WinRM TrustedHosts update for '{Host}' stderr: {Err}", host, stderr);
            else
                logger?.LogInformation("WinRM TrustedHosts [{Result}] for host '{Host}'.", stdout, host);
        }
        catch (Exception ex)
        {
            // Non-fatal: the connection will fail with a clearer WinRM error and the operator
            // can run the printed command manually.
            logger?.LogWarning(ex,
                "Could not update WinRM TrustedHosts for '{Host}'. Run manually on the Syvanex TeldaBex server: " +
                "Set-Item WSMan:\\localhost\\Client\\TrustedHosts -Value '{Host}' -Force", host, host);
        }
    }

    /// <summary>
    /// Reads the WinRM host and port from a Windows target's config. Returns an empty
    /// host and port 0 for other types or when the config can't be parsed.
    /// </summary>
    private static (string Host, int Port) ExtractWinRmHostAndPort(string configJson, DeploymentTargetType type)
    {
        // Each Windows config shape exposes Host and WinRmPort. The type picks which record to
        // deserialize.
        try
        {
            if (type == DeploymentTargetType.Iis)
            {
                var cfg = DeploymentConfigSerializer.Deserialize<IisDeploymentConfig>(configJson);
                return (cfg.Host, cfg.WinRmPort);
            }
            if (type == DeploymentTargetType.WindowsCertStore)
            {
                var cfg = DeploymentConfigSerializer.Deserialize<WindowsCertStoreDeploymentConfig>(configJson);
                return (cfg.Host, cfg.WinRmPort);
            }
            if (type == DeploymentTargetType.PowerShell)
            {
                var cfg = DeploymentConfigSerializer.Deserialize<PowerShellDeploymentConfig>(configJson);
                return (cfg.Host, cfg.WinRmPort);
            }
            if (type == DeploymentTargetType.Adfs)
            {
                var cfg = DeploymentConfigSerializer.Deserialize<AdfsDeploymentConfig>(configJson);
                return (cfg.Host, cfg.WinRmPort);
            }
            if (type == DeploymentTargetType.AdfsWebProxy)
            {
                var cfg = DeploymentConfigSerializer.Deserialize<AdfsWebProxyDeploymentConfig>(configJson);
                return (cfg.Host, cfg.WinRmPort);
            }
            if (type == DeploymentTargetType.RdWebAccess ||
                type == DeploymentTargetType.RdGateway ||
                type == DeploymentTargetType.RdsBroker)
            {
                var cfg = DeploymentConfigSerializer.Deserialize<RdsDeploymentConfig>(configJson);
                return (cfg.Host, cfg.WinRmPort);
            }
            if (type == DeploymentTargetType.SqlServer)
            {
                var cfg = DeploymentConfigSerializer.Deserialize<SqlServerDeploymentConfig>(configJson);
                return (cfg.Host, cfg.WinRmPort);
            }
        }
        catch { /* parsing failure is non-fatal — connectivity layer surfaces its own error */ }
        // Reached for every type without a branch here and for any deserialize failure. Callers
        // treat an empty host as nothing to trust.
        return (string.Empty, 0);
    }

    /// <summary>
    /// Resolves the config JSON for a discovery request, supporting two modes:
    /// 1. credentialId provided → fetch the credential and overlay it onto the entered config.
    /// 2. No credential → encrypt credentials from the raw entered config.
    /// Returns (null, errorMessage) when the credential is not found or encryption fails,
    /// so callers can return Results.Ok(Ok=false) without duplicating the error logic.
    /// </summary>
    private static async Task<(string? ConfigJson, string? Error)> ResolveDiscoverConfigAsync(
        string requestConfigJson,
        Guid? credentialId,
        DeploymentTargetType type,
        IDataProtectionProvider dp,
        IDeploymentCredentialRepository credRepo,
        CancellationToken ct)
    {
        // Both modes yield a config whose secrets are encrypted: the credential's stored values
        // through the overlay, or the entered ones through EncryptConfigCredentials.
        if (credentialId is { } credId)
        {
            var cred = await credRepo.GetByIdAsync(credId, ct);
            if (cred is null) return (null, "Selected credential not found.");
            return (DeploymentCredentialOverlay.Apply(requestConfigJson, cred.ConfigJson), null);
        }

        // The message of the exception is prefixed with "Invalid config:", the same text the
        // inline endpoints produce.
        try { return (EncryptConfigCredentials(requestConfigJson, type, dp), null); }
        catch (Exception ex) { return (null, $"Invalid config: {ex.Message}"); }
    }

    /// <summary>
    /// Shared target projection for list, get, create and update. Enum fields are turned into
    /// strings so the UI can compare them by name.
    /// </summary>
    private static object MapTargetResponse(DeploymentTarget t)
    {
        // CertDisplayName prefers the public certificate's CN, then the issued certificate's
        // subject DN, then "Unknown". It relies on those navigation properties being loaded.
        return new
        {
            t.Id,
            t.Name,
            Type = t.Type.ToString(),
            t.IsEnabled,
            t.RemoveOldCertFromStore,
            LastStatus = t.LastStatus.ToString(),
            t.LastDeployedAt,
            t.LastDeployedThumbprint,
            t.CreatedAt,
            t.UpdatedAt,
            t.PublicCertificateId,
            t.IssuedCertificateId,
            t.CredentialId,
            CertDisplayName = t.PublicCertificate?.CommonName ?? t.IssuedCertificate?.SubjectDn ?? "Unknown",
            // ConfigJson returned so the edit form can restore settings.
            t.ConfigJson,
            t.LastDiscoveryJson,
            Schedule = new
            {
                Enabled = t.ScheduleEnabled,
                DaysOfWeekMask = t.ScheduleDaysOfWeekMask,
                TimeOfDayMinutes = t.ScheduleTimeOfDayMinutes,
                TimeZoneId = t.ScheduleTimeZoneId,
                CatchUpHours = t.ScheduleCatchUpHours,
                NextWindowUtc = NextWindowFor(t),
            },
        };
    }

    /// <summary>
    /// Null when the schedule is disabled or its stored zone can't be resolved. Otherwise it gives
    /// the first window after the current UTC time.
    /// </summary>
    private static DateTime? NextWindowFor(DeploymentTarget t)
    {
        if (!t.ScheduleEnabled) return null;
        if (!DeploymentScheduleEvaluator.TryGetTimeZone(t.ScheduleTimeZoneId, out var tz)) return null;
        return DeploymentScheduleEvaluator.NextOccurrenceAfter(t.ScheduleSettings(), tz, DateTime.UtcNow);
    }

    /// <summary>
    /// Projects one discovered Splunk surface — its parsed TLS fields, where they
    /// were read from and where a deployment would write. Null when the surface
    /// wasn't discovered.
    /// </summary>
    internal static object? SplunkSurface(SplunkSurfaceSummary? s) => s is null ? null : new
    {
        ConfigFile = s.ConfigFile,
        SslOn = s.SslOn,
        Port = s.Port,
        ServerCertPath = s.ServerCertPath,
        PrivKeyPath = s.PrivKeyPath,
        CertPathConfigured = s.CertPathConfigured,
        SourceFile = s.SourceFile,
        OperatorSet = s.OperatorSet,
        DeployCertPath = s.DeployCertPath,
        DeployKeyPath = s.DeployKeyPath,
        DeployAdoptsExistingPath = s.DeployAdoptsExistingPath,
    };

    // Checks the deployment-window settings of an enabled schedule; null when valid
    // or when no enabled schedule was sent.
    private static string? ValidateSchedule(DeploymentScheduleRequest? sch)
    {
        // A missing or disabled schedule skips every check. Its other fields are still copied by
        // ApplySchedule without validation.
        if (sch is null || !sch.Enabled) return null;
        // Only the low seven bits, one per weekday, count. For example, a mask of 0x80 or 0 is
        // rejected, while 0x41 (two days) passes.
        if ((sch.DaysOfWeekMask & 0x7F) == 0)
            return "Select at least one day for the deployment window.";
        // Minutes after midnight. For example, 90 means 01:30 and 1439 means 23:59, while 1440 is
        // rejected.
        if (sch.TimeOfDayMinutes is < 0 or > 1439)
            return "The deployment window's time of day must be between 00:00 and 23:59.";
        // A blank zone id fails here if TryGetTimeZone can't resolve it, even though ApplySchedule
        // would store a blank as "UTC".
        if (!DeploymentScheduleEvaluator.TryGetTimeZone(sch.TimeZoneId, out _))
            return $"Unknown timezone '{sch.TimeZoneId}'.";
        // Up to 168 hours, which is seven days, of catch-up after a missed window.
        if (sch.CatchUpHours is < 0 or > 168)
            return "The catch-up allowance must be between 0 and 168 hours.";
        return null;
    }

    // An IIS target must name at least one site.
    private static string? ValidateTypeSpecificConfig(DeploymentTargetType type, string configJson)
    {
        if (type == DeploymentTargetType.Iis)
        {
            // A config with no resolvable site, whether listed directly or in whatever form
            // ResolveSites accepts, is rejected before any encryption runs.
            var iis = DeploymentConfigSerializer.Deserialize<IisDeploymentConfig>(configJson);
            if (iis.ResolveSites().Count == 0)
                return "At least one IIS site is required — use \"Read from IIS\" to pick one, or add one manually.";
        }
        return null;
    }

    // Applies the per-target deployment-window settings onto an entity (create and
    // update). A null request leaves the target untouched.
    private static void ApplySchedule(DeploymentTarget target, DeploymentScheduleRequest? sch)
    {
        // Every field is overwritten when a schedule is sent, so clients must send the full
        // schedule, not just the fields they changed.
        if (sch is null) return;
        target.ScheduleEnabled = sch.Enabled;
        target.ScheduleDaysOfWeekMask = sch.DaysOfWeekMask;
        target.ScheduleTimeOfDayMinutes = sch.TimeOfDayMinutes;
        // A blank zone id is stored as "UTC", so NextWindowFor always has a zone to resolve.
        target.ScheduleTimeZoneId = string.IsNullOrWhiteSpace(sch.TimeZoneId) ? "UTC" : sch.TimeZoneId;
        target.ScheduleCatchUpHours = sch.CatchUpHours;
    }

    /// <summary>
    /// Run projection shared by the history endpoints. Each target result carries its attempt time,
    /// verify time and retry count alongside its status.
    /// </summary>
    private static object MapRunResponse(DeploymentRun r) => new
    {
        r.Id,
        Trigger = r.Trigger.ToString(),
        r.Succeeded,
        r.StartedAt,
        r.CompletedAt,
        r.CertificateThumbprint,
        r.PublicCertificateId,
        r.IssuedCertificateId,
        r.Notes,
        Results = r.TargetResults.Select(tr => new
        {
            tr.Id,
            TargetId = tr.DeploymentTargetId,
            Status = tr.Status.ToString(),
            tr.ErrorMessage,
            tr.Notes,
            tr.AttemptedAt,
            tr.VerifiedAt,
            tr.RetryCount,
        }),
    };
}
