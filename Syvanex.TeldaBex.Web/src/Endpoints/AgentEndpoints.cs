using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Ad;
using Syvanex.TeldaBex.Core.Services.Apple;
using Syvanex.TeldaBex.Core.Templates;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static class AgentEndpoints
{
    public const string AgentCallerFqdnKey     = "Agent.CallerFqdn";
    public const string AgentCallerCertSerialKey = "Agent.CallerCertSerial";
    public const string AgentCertFromIssuingCaKey = "Agent.CertFromIssuingCa";
    public const string KerberosRequestedHeader = "X-TeldaBex-Kerberos";

    /// <summary>
    /// Header carrying the enrolment token on the bootstrap request when it is authenticated with Kerberos
    /// rather than in the Authorization header. Kept out of Authorization so the two schemes never have to
    /// share a header, which is what makes Negotiate and Basic coexist on the same endpoint.
    /// </summary>
    public const string EnrolmentTokenHeader = "X-TeldaBex-Enrolment-Token";

    public static void MapAgentEndpoints(this WebApplication app)
    {
        // Bootstrap runs on the server-auth-only port (5011): no client cert is requested in the TLS
        // handshake, so the agent's initial contact never shows a cert-selection dialog. Requests that
        // arrive on any other port, such as the mTLS port 5012, are rejected.
        var bootstrapPort = app.Configuration.GetValue("TeldaBex:AgentPort", 5011);
        var mtlsPort      = app.Configuration.GetValue("TeldaBex:AgentAuthPort", 5012);

        app.MapPost("/agent/bootstrap", BootstrapAsync)
            .WithName("AgentBootstrap")
            .AllowAnonymous()
            .AddEndpointFilter(async (ctx, next) =>
            {
                if (ctx.HttpContext.Connection.LocalPort != bootstrapPort)
                    return Results.Problem("Bootstrap is not available on this port.", statusCode: 421);
                return await next(ctx);
            });

        var agentGroup = app.MapGroup("/agent")
            .AddEndpointFilter(new AgentMtlsFilter(
                app.Services.GetRequiredService<IAgentIdentityCaService>(),
                app.Services.GetRequiredService<ILogger<AgentMtlsFilter>>(),
                mtlsPort))
            .AllowAnonymous();

        agentGroup.MapPost("/devices", RegisterDeviceAsync);
        agentGroup.MapPost("/devices/{id:guid}/heartbeat", HeartbeatAsync);
        agentGroup.MapGet("/devices/{id:guid}/mac-profile", GetMacProfileAsync);
        agentGroup.MapPost("/enrollment", EnrollAsync);
        agentGroup.MapGet("/enrollment/{id:guid}", GetEnrollmentStatusAsync);
        agentGroup.MapPost("/mtls/renew", RenewMtlsAsync);
    }

    // ── Bootstrap ─────────────────────────────────────────────────────────────

    private static async Task<IResult> BootstrapAsync(
        AgentBootstrapBody body,
        ISystemSettingsRepository settings,
        ICaEngine ca,
        IDeviceRepository devices,
        IAgentIdentityCaService agentCaSvc,
        IAgentInstallTokenRepository installTokens,
        IAuditRepository audit,
        ILogger<Program> logger,
        HttpContext http,
        CancellationToken ct)
    {
        // 1. Authenticate the caller before any enrolment logic runs.
        ClaimsPrincipal? negotiated = null;
        if (http.Request.Headers.ContainsKey(KerberosRequestedHeader))
        {
            negotiated = await ReadNegotiatedPrincipalAsync(http);
            if (!Syvanex.TeldaBex.Core.Services.Ad.AuthenticatedMachinePrincipal.TryRead(negotiated, out _))
                return Results.Challenge(properties: null, authenticationSchemes: ["Negotiate"]);
        }

        var authHeader = http.Request.Headers.Authorization.FirstOrDefault();
        var bearer = authHeader is not null && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
        var rawToken = bearer
            ? authHeader!["Bearer ".Length..].Trim()

            // With Kerberos the token travels in its own header.
            : http.Request.Headers[EnrolmentTokenHeader].FirstOrDefault()?.Trim();

        // Neither a Bearer token nor a token header means the request carries no enrolment token at all.
        if (!bearer && string.IsNullOrWhiteSpace(rawToken))
            return Results.Problem(
                "Missing or invalid Authorization header. Expected: Bearer <enrolment-token>, or the token in " +
                $"{EnrolmentTokenHeader} when authenticating with Kerberos.",
                statusCode: 401);

        if (string.IsNullOrWhiteSpace(rawToken))
            return Results.Problem("Enrolment token is empty.", statusCode: 403);

        var settingsRecord  = await settings.GetAsync(ct);
        var now             = DateTime.UtcNow;

        // 2. Validate the presented token.
        //    A token is acceptable if it matches either the legacy scalar (a standing one, never
        //    marked as consumed) or a token record that has not yet used up its allowance.
        var presentedHash = HashToken(rawToken);

        // Note which install token, if any, the caller is redeeming, because after a successful bootstrap
        // we burn one use of it below and report against it in the audit log.
        AgentInstallToken? presentedInstallToken = null;

        var scalarMatches = !string.IsNullOrWhiteSpace(settingsRecord.EnrolmentTokenHash)
                            && CryptographicOperations.FixedTimeEquals(
                                Encoding.UTF8.GetBytes(presentedHash),
                                Encoding.UTF8.GetBytes(settingsRecord.EnrolmentTokenHash));

        if (scalarMatches)
        {
            if (settingsRecord.EnrolmentTokenExpiresAt <= now)
                return Results.Problem("Enrolment token has expired. Rotate the token in Settings → General.", statusCode: 403);
        }
        else
        {
            presentedInstallToken = await installTokens.GetByHashAsync(presentedHash, ct);
            if (presentedInstallToken is null || !presentedInstallToken.IsUsable(now))
                return Results.Problem(
                    "Enrolment token is not valid for bootstrap. It may be unrecognised, expired, revoked, or already used the maximum number of times.",
                    statusCode: 403);
        }

        // 3. Parse and validate the CSR.
        if (string.IsNullOrWhiteSpace(body.CsrPem))
            return Results.Problem("csrPem is required.", statusCode: 400);

        ParsedCsr parsedCsr;
        try { parsedCsr = ca.ParseCsr(body.CsrPem); }
        catch (Exception ex) { return Results.Problem($"CSR parse failed: {ex.Message}", statusCode: 400); }

        var fqdn = body.Fqdn
            ?? parsedCsr.SubjectDn.Split(',', StringSplitOptions.TrimEntries)
                   .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                   ?["CN=".Length..]
            ?? "unknown";

        // 4. Upsert the device record, preferring hardware UUID as the stable lookup key.
        Device? device = null;
        if (!string.IsNullOrWhiteSpace(body.HardwareUuid))
            device = await devices.GetByHardwareUuidAsync(body.HardwareUuid, ct);

        device ??= await devices.GetByFqdnAsync(fqdn, ct);

        if (device is null)
        {
            device = new Device
            {
                Fqdn          = fqdn,
                Platform      = body.Platform,
                OsVersion     = body.OsVersion,
                IsServerOs    = body.IsServerOs,
                HardwareUuid  = body.HardwareUuid,
                Domain        = body.Domain,
                // Stamped up front. Registration is a single insert, so there is no later pass to carry
                // a deferred site assignment from.
                SiteId        = settingsRecord.SiteId,
                IsActive      = true,
            };
            // Placed before the certificate issues, so the device carries its assurance from the start.
            ApplyMachineAssurance(device, negotiated, logger);
            await devices.SaveAsync(device, ct);
        }
        else
        {
            device.Fqdn           = fqdn;
            device.Platform       = body.Platform   ?? device.Platform;
            device.OsVersion      = body.OsVersion  ?? device.OsVersion;
            device.IsServerOs     = body.IsServerOs ?? device.IsServerOs;
            device.SiteId         = settingsRecord.SiteId;
            device.IsActive       = true;
            // A deleted device coming back is a new install: the Uninstall its deletion queued was for the old one.
            if (device.IsDecommissioned) device.PendingCommand = AgentCommand.None;
            device.IsDecommissioned = false;
            device.DecommissionedAt = null;
            // Same subject, so a device that lost its ownership proof stops carrying the assurance,
            // and one that has now proved it picks it up.
            ApplyMachineAssurance(device, negotiated, logger);
            await devices.UpdateAsync(device, ct);
        }

        // 6. Consume one use of the install token, if that is what was presented. Counted as soon as the
        //    device exists so the cap reflects installs, not issued certificates. Skipped when the legacy
        //    shared token was used.
        if (presentedInstallToken is not null)
        {
            var installTokenConsumed = await installTokens.TryConsumeAsync(
                presentedInstallToken.Id, DateTime.UtcNow, fqdn, http.Connection.RemoteIpAddress?.ToString(), ct);

            // The lookup said the token was usable, yet the conditional update found it already spent: it
            // has been revoked, expired, or claimed to its cap by a concurrent bootstrap between the two.
            // Refuse rather than issue a certificate off an authority the administrator just withdrew.
            if (!installTokenConsumed)
                return Results.Problem(
                    "Enrolment token is not valid for bootstrap. It may be unrecognised, expired, revoked, or already used the maximum number of times.",
                    statusCode: 403);

            await audit.AddAsync(
                new AuditLogEntry
                {
                    EventType      = "AgentInstallToken.Consumed",
                    ActorIdentity  = $"agent:{fqdn}",
                    ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                    ResourceId     = presentedInstallToken.Id,
                    ResourceType   = nameof(AgentInstallToken),
                    Description    = $"Install token '{presentedInstallToken.TokenPrefix}…'" +
                                     (string.IsNullOrWhiteSpace(presentedInstallToken.Label) ? "" : $" ({presentedInstallToken.Label})") +
                                     $" used by '{fqdn}' — use {presentedInstallToken.UseCount + 1} of {presentedInstallToken.MaxUses}.",
                }, ct);
        }

        // 7. Issue the mTLS client certificate directly, signed under the agent identity CA, which the
        //    server provisions on first use.
        var agentCa = await agentCaSvc.GetOrProvisionAsync(ct);

        CertificateIssuanceResult issuanceResult;
        try
        {
            issuanceResult = await ca.IssueAsync(new CertificateIssuanceRequest
            {
                CsrPem              = body.CsrPem,
                TemplateId          = BuiltInTemplates.AgentMtlsId,
                IssuingCaId         = agentCa.Id,
                AllowAgentIdentityCa = true,
                DeviceId            = device.Id,
                Protocol            = EnrollmentProtocol.AgentMtls,
                Metadata            = new Dictionary<string, string> { ["bootstrap"] = "true", ["fqdn"] = fqdn },
            }, ct);
        }
        catch (Exception ex)
        {
            return Results.Problem($"Certificate issuance failed: {ex.Message}", statusCode: 500);
        }

        // 8. Hand the agent the identity CA certificate and the trust bundle it should verify against.
        var agentIdentityCaPem       = await agentCaSvc.GetCaCertPemAsync(ct);
        var agentIdentityCaBundlePem = await agentCaSvc.GetTrustBundlePemAsync(ct);

        await audit.AddAsync(
            new AuditLogEntry
            {
                EventType      = "Agent.Bootstrapped",
                ActorIdentity  = $"agent:{fqdn}",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId     = device.Id,
                ResourceType   = nameof(Device),
                Description    = $"Agent '{fqdn}' bootstrapped mTLS client certificate " +
                                 $"(serial={issuanceResult.SerialNumber}, deviceId={device.Id}).",
            }, ct);

        return Results.Ok(new
        {
            deviceId       = device.Id,
            certificatePem = issuanceResult.Certificate.CertificatePem,
            chainPem       = issuanceResult.ChainPem,
            serialNumber   = issuanceResult.SerialNumber,
            thumbprint     = issuanceResult.Thumbprint,
            notBefore      = issuanceResult.Certificate.NotBefore,
            notAfter       = issuanceResult.Certificate.NotAfter,
            agentIdentityCaPem,
            agentIdentityCaBundlePem,
        });
    }

    /// <summary>
    /// Assurance follows the connection rather than the enrolment: a device keeps it only while it is
    /// still proving the same account, so an agent that lost its ownership proof drops back to Claimed.
    /// </summary>
    private static void ApplyMachineAssurance(Device device, ClaimsPrincipal? negotiated, ILogger logger)
    {
        if (Syvanex.TeldaBex.Core.Services.Ad.AuthenticatedMachinePrincipal.TryRead(negotiated, out var principal))
        {
            var wasClaimed = device.IdentityAssurance != IdentityAssurance.Authenticated
                           || !string.Equals(device.AdSecurityIdentifier, principal.Sid, StringComparison.Ordinal);

            device.IdentityAssurance  = IdentityAssurance.Authenticated;
            device.AdSecurityIdentifier = principal.Sid;

            if (wasClaimed)
                logger.LogInformation(
                    "Device '{Fqdn}' authenticated as {Account} ({Sid}) with Kerberos.",
                    device.Fqdn, principal.AccountName, principal.Sid);

            return;
        }

        // A machine that authenticated before and has since lost the Kerberos context is going out on
        // a weaker claim: AD-linked templates will stop accepting it until the agent authenticates again.
        if (device.IdentityAssurance == IdentityAssurance.Authenticated)
            logger.LogWarning(
                "Device '{Fqdn}' previously authenticated with Kerberos but did not this time; assurance " +
                "drops to Claimed and AD-linked templates will stop issuing for it.",
                device.Fqdn);

        device.IdentityAssurance  = IdentityAssurance.Claimed;
        device.AdSecurityIdentifier = null;
    }

    private static async Task<ClaimsPrincipal?> ReadNegotiatedPrincipalAsync(HttpContext http)
    {
        var result = await http.AuthenticateAsync("Negotiate");
        return result.Succeeded ? result.Principal : null;
    }

    // ── Register ──────────────────────────────────────────────────────────────

    private static async Task<IResult> RegisterDeviceAsync(
        RegisterDeviceBody body,
        IDeviceRepository devices,
        ILicenseService license,
        IAuditRepository audit,
        HttpContext http,
        CancellationToken ct)
    {
        // /agent/* is on the mTLS port, so the mTLS filter has already established who is calling by
        // the time this runs.
        var callerFqdn = http.Items[AgentCallerFqdnKey] as string ?? "unknown";

        if (string.IsNullOrWhiteSpace(body.Fqdn))
            return Results.Problem("Fqdn is required.", statusCode: 400);

        // Check whether the device already exists before enforcing seat limits, so that
        // idempotent re-registrations (reboot/reconnect) are never blocked.
        Device? existingDevice = null;
        if (!string.IsNullOrWhiteSpace(body.HardwareUuid))
            existingDevice = await devices.GetByHardwareUuidAsync(body.HardwareUuid, ct);

        existingDevice ??= await devices.GetByFqdnAsync(body.Fqdn, ct);

        if (existingDevice is not null)
        {
            // Only the device's own agent may re-register it.
            var certs = http.RequestServices.GetRequiredService<ICertificateRepository>();
            if (!await CallerOwnsDeviceAsync(existingDevice, certs, http, ct))
                return Results.Problem("Device does not belong to the authenticated agent.", statusCode: 403);

            // Device already registered — update mutable fields and return it.
            existingDevice.Fqdn = body.Fqdn;
            existingDevice.Platform = body.Platform ?? existingDevice.Platform;
            existingDevice.OsVersion = body.OsVersion ?? existingDevice.OsVersion;
            existingDevice.IsServerOs = body.IsServerOs ?? existingDevice.IsServerOs;
            existingDevice.HardwareUuid = body.HardwareUuid ?? existingDevice.HardwareUuid;
            existingDevice.Domain = body.Domain ?? existingDevice.Domain;
            // Re-registration also brings a device back: heartbeats and renewal key off IsActive and
            // IsDecommissioned, so clearing one without the other still locks the agent out.
            existingDevice.IsActive = true;
            if (existingDevice.IsDecommissioned) existingDevice.PendingCommand = AgentCommand.None;
            existingDevice.IsDecommissioned = false;
            existingDevice.DecommissionedAt = null;

            await devices.UpdateAsync(existingDevice, ct);

            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "Device.Reregistered",
                ActorIdentity = $"agent:{callerFqdn}",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = existingDevice.Id,
                ResourceType = nameof(Device),
                Description = $"Device '{existingDevice.Fqdn}' re-registered via agent endpoint.",
            }, ct);

            return Results.Ok(new { deviceId = existingDevice.Id, fqdn = existingDevice.Fqdn });
        }

        // Enforce seat limit only for new device registrations.
        var constraints = license.GetConstraints();
        if (!constraints.HasUnlimitedDevices)
        {
            var count = await devices.CountActiveAsync(ct);
            var hardCap = (int)Math.Ceiling(constraints.MaxDevices * 1.10);
            if (count >= hardCap)
                return Results.Problem(
                    $"Your {constraints.Tier} license allows up to {constraints.MaxDevices} devices " +
                    $"(hard cap at 110% = {hardCap}). Current active count: {count}. " +
                    $"Decommission unused devices or upgrade your license.",
                    statusCode: 403,
                    title: "Device limit exceeded");
        }

        var device = new Device
        {
            Fqdn = body.Fqdn,
            Platform = body.Platform,
            OsVersion = body.OsVersion,
            IsServerOs = body.IsServerOs,
            HardwareUuid = body.HardwareUuid,
            Domain = body.Domain,
            IsActive = true,
        };

        await devices.SaveAsync(device, ct);

        await audit.AddAsync(new AuditLogEntry
        {
            EventType = "Device.Registered",
            ActorIdentity = $"agent:{callerFqdn}",
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId = device.Id,
            ResourceType = nameof(Device),
            Description = $"Device '{device.Fqdn}' registered via agent endpoint.",
        }, ct);

        return Results.Created(
            $"/agent/devices/{device.Id}",
            new { deviceId = device.Id, fqdn = device.Fqdn });
    }

    // ── Heartbeat ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Only the device itself may act on its own <c>{id}</c>. The management plane authenticates by
    /// certificate, so ownership is checked here. The mTLS filter has already pinned who is
    /// connecting to an FQDN (and the serial of the exact certificate presented when known).
    /// </summary>
    private static async Task<bool> CallerOwnsDeviceAsync(
        Device device, ICertificateRepository certs, HttpContext http, CancellationToken ct)
    {
        // Prefer the serial-pinned path: it resolves the certificate to the one device it was issued
        // to directly, so a certificate is right or it is wrong, with no name involved.
        var deviceId = await CallerDeviceIdAsync(certs, http, ct);
        if (deviceId.HasValue)
            return deviceId.Value == device.Id;

        // Fallback for requests that arrive without a pinned serial. Keyed on the stored
        // FQDN, never on the client-reported one.
        return FqdnMatches(device.Fqdn, http.Items[AgentCallerFqdnKey] as string);
    }

    /// <summary>
    /// The device the current caller's certificate was issued to, if it can be resolved.
    /// </summary>
    private static async Task<Guid?> CallerDeviceIdAsync(
        ICertificateRepository certs, HttpContext http, CancellationToken ct)
    {
        var serial = http.Items[AgentCallerCertSerialKey] as string;
        if (string.IsNullOrWhiteSpace(serial)) return null;

        return (await certs.GetBySerialAsync(serial, ct))?.DeviceId;
    }

    /// <summary>
    /// True when the CSR's Subject CN is the FQDN currently stored for the device that this agent's own
    /// certificate was issued to. Strictly equal rather than a suffix match, so one agent cannot request
    /// a certificate in another machine's name merely by sharing a domain suffix.
    /// </summary>
    private static async Task<bool> CsrCnIsThisAgentsOwnCurrentNameAsync(
        string? csrCn, ICertificateRepository certs, IDeviceRepository devices, HttpContext http, CancellationToken ct)
    {
        var serial = http.Items[AgentCallerCertSerialKey] as string;
        if (string.IsNullOrWhiteSpace(serial)) return false;

        var deviceId = (await certs.GetBySerialAsync(serial, ct))?.DeviceId;
        if (deviceId is null) return false;

        var device = await devices.GetByIdAsync(deviceId.Value, ct);
        return device is not null && FqdnMatches(device.Fqdn, csrCn);
    }

    private static bool FqdnMatches(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a)
           && !string.IsNullOrWhiteSpace(b)
           && string.Equals(a.TrimEnd('.'), b.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

    // SHA-1 thumbprint of a PEM certificate.
    private static string ComputeSha1Thumbprint(string certPem)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem.AsSpan());

        return cert.Thumbprint;
    }

    private static List<string> ComputeRevokedCleanupThumbprints(
        IEnumerable<IssuedCertificate> deviceCerts, Guid deviceId, ILogger logger)
        => [.. deviceCerts.Where(c =>
                    c.Status == CertificateStatus.Revoked &&
                    c.TemplateId != BuiltInTemplates.AgentMtlsId &&    // managed by the bootstrap/renewal flow
                    c.NotAfter > DateTime.UtcNow)
                .Select(c =>
                {
                    try { return ComputeSha1Thumbprint(c.CertificatePem); }
                    catch (Exception ex)
                    {
                        logger.LogWarning(
                            ex,
                            "Could not compute SHA-1 thumbprint for revoked certificate {CertId} (device {DeviceId}); skipping from this heartbeat's cleanup signal.",
                            c.Id,
                            deviceId);

                        return null;
                    }
                })
                  .Where(t => t is not null)!];

    private static async Task<IResult> HeartbeatAsync(
        Guid id,
        HeartbeatBody body,
        IDeviceRepository devices,
        IAgentGroupRepository groups,
        ISystemSettingsRepository settings,
        ITemplateRepository templates,
        ICertificateRepository certs,
        AgentGroupRuleEngine ruleEngine,
        IAgentIdentityCaService agentCaSvc,
        ILogger<Program> logger,
        HttpContext http,
        CancellationToken ct)
    {
        var device = await devices.GetByIdAsync(id, ct);
        if (device is null) return Results.NotFound();
        // A deleted device's agent still collects the Uninstall its deletion queued; after that it is refused.
        if (device.IsDecommissioned && device.PendingCommand != AgentCommand.Uninstall)
            return Results.Problem("Device is decommissioned.", statusCode: 403);

        // Ownership is established from the certificate the agent authenticated with on the mTLS port,
        // pinned by the auth filter, rather than by trusting $id alone.
        if (!await CallerOwnsDeviceAsync(device, certs, http, ct))
            return Results.Problem("Device does not belong to the authenticated agent.", statusCode: 403);

        // Reconcile a rename reported by the device's own agent: adopt the new name and ask the agent
        // to re-key its mTLS certificate. An empty hostname is never a reason to rename.
        var renamed = false;

        if (!string.IsNullOrWhiteSpace(body.Fqdn) && !FqdnMatches(device.Fqdn, body.Fqdn))
        {
            logger.LogInformation(
                "Device {DeviceId} renamed '{Old}' -> '{New}' (reported by its own agent); requesting mTLS re-key.",
                device.Id, device.Fqdn, body.Fqdn);

            device.Fqdn = body.Fqdn;
            renamed     = true;
        }

        var heartbeatCallerIp = http.Connection.RemoteIpAddress?.ToString();

        await devices.AddHeartbeatAsync(new DeviceHeartbeat
        {
            DeviceId = id,
            AgentVersion = body.AgentVersion,
            IpAddress = heartbeatCallerIp,
        }, ct);

        device.AgentVersion = body.AgentVersion ?? device.AgentVersion;
        device.LastIpAddress = heartbeatCallerIp ?? device.LastIpAddress;
        device.IsServerOs = body.IsServerOs ?? device.IsServerOs;
        if (device.AgentStatus == AgentStatus.Offline)
            device.AgentStatus = AgentStatus.Online;

        // Re-evaluate rules with the heartbeat data filling in FQDN info that enrollment itself doesn't
        // always carry. Manual assignments stay put.
        if (device.GroupAssignmentMode != GroupAssignmentMode.Manual)
        {
            var allGroups = await groups.GetAllWithRulesAsync(ct);
            var matched = ruleEngine.Evaluate(allGroups, device);
            if (matched is not null)
            {
                device.GroupId = matched.Id;
                device.GroupAssignmentMode = GroupAssignmentMode.Auto;
            }
        }

        var commandString = device.PendingCommand != AgentCommand.None ? device.PendingCommand.ToString() : "None";
        // Only the machine agent, which reports its name, consumes the command: a user heartbeat
        // relayed over the machine's certificate (no fqdn) leaves it for the machine agent.
        if (device.PendingCommand != AgentCommand.None && !string.IsNullOrWhiteSpace(body.Fqdn))
        {
            device.PendingCommand = AgentCommand.None;
            device.PendingCommandAt = null;
        }

        await devices.UpdateAsync(device, ct);

        // Resolve group + default poll interval in one pass, for forward-looking guidance to the agent.
        AgentGroup? group = null;
        if (device.GroupId.HasValue)
            group = await groups.GetByIdAsync(device.GroupId.Value, ct);

        // Certificate templates are handed out only while the group has enrolment switched on.
        var machineTemplateId = group?.EnrollmentEnabled == true ? group.MachineTemplateId : null;
        var userTemplateId    = group?.EnrollmentEnabled == true ? group.UserTemplateId : null;

        var defaults = await settings.GetAgentDefaultsAsync(ct);

        // Ask the agent to re-key when its current mTLS certificate is not from the issuing CA. A missing
        // flag counts as issued by that CA.
        var certFromIssuingCa = http.Items[AgentCertFromIssuingCaKey] as bool? ?? true;
        var renewalSignedWithKerberos = !certFromIssuingCa;

        // A failure to read the bundle (for instance a CA not provisioned yet) must not fail the heartbeat.
        string compatibleCaPem;
        try
        {
            compatibleCaPem = await agentCaSvc.GetTrustBundlePemAsync(ct);
        }
        catch
        {
            compatibleCaPem = string.Empty;
        }

        // Renewal lead times come from the templates the agent will actually renew against, falling back
        // to a default when the group names no template.
        const int deviceRenewalDefaultDays = 30, userRenewalDefaultDays = 30;

        var deviceRenewalDays = deviceRenewalDefaultDays;
        var userRenewalDays   = userRenewalDefaultDays;

        // Whether each template issues against an AD-derived identity, tested through the same resolver
        // the issuance path uses so the flag cannot disagree with what the device actually holds.
        var deviceTemplateAdLinked = false;
        var userTemplateAdLinked   = false;

        if (machineTemplateId.HasValue)
        {
            var machineTemplate = await templates.GetByIdAsync(machineTemplateId.Value, ct);
            if (machineTemplate is not null)
            {
                deviceRenewalDays      = machineTemplate.RenewalThresholdDays;
                deviceTemplateAdLinked = AdLinkedIdentityResolver.IsAdLinked(machineTemplate);
            }
        }

        if (userTemplateId.HasValue)
        {
            var userTemplate = await templates.GetByIdAsync(userTemplateId.Value, ct);
            if (userTemplate is not null)
            {
                userRenewalDays      = userTemplate.RenewalThresholdDays;
                userTemplateAdLinked = AdLinkedIdentityResolver.IsAdLinked(userTemplate);
            }
        }

        var deviceCerts = await certs.GetByDeviceIdAsync(device.Id, ct);

        var revokedThumbprints = ComputeRevokedCleanupThumbprints(deviceCerts, device.Id, logger);

        object? macAgentConfig = null;

        var macProfiles = http.RequestServices?.GetService<AgentGroupProfileService>();
        var constraints = http.RequestServices?.GetService<ILicenseService>();

        if (macProfiles is not null && constraints is not null && group is not null &&
            group.MacProfileEnabled && IsMacPlatform(device.Platform))
        {
            try
            {
                var macProfile = await macProfiles.BuildAsync(group, constraints.GetConstraints().LicensedTo, ct);
                macAgentConfig = new
                {
                    macProfile.Identifier,
                    macProfile.Uuid,
                    Ssid = group.MacProfileSsid,
                };
            }
            catch (AgentGroupProfileService.NotAvailableException ex)
            {
                logger.LogDebug("Group '{Group}' has the macOS profile on but it cannot be built: {Reason}",
                    group.Name, ex.Message);
            }
        }

        return Results.Ok(new
        {
            pendingCommand = commandString,
            mtlsRekeyRequested = renewalSignedWithKerberos || renamed,
            agentIdentityCaBundlePem = compatibleCaPem,
            revokedCertificateThumbprints = revokedThumbprints,
            agentSettings = new
            {
                defaults.HeartbeatIntervalSeconds,
                defaults.EnrollmentPollIntervalSeconds,
                defaults.RenewalCheckIntervalSeconds,
                machineRenewalThresholdDays = deviceRenewalDays,
                userRenewalThresholdDays = userRenewalDays,
                defaults.RequestTimeoutSeconds,
                defaults.RejectedRetrySeconds,
                defaults.MachineSubjectTemplate,
                defaults.MachineSanTemplates,
                defaults.MachineKeySize,
                MachineTemplateId = machineTemplateId,
                defaults.UserSubjectTemplate,
                defaults.UserSanTemplates,
                defaults.UserKeySize,
                UserTemplateId = userTemplateId,
                EnableWinRmHttps = group?.EnableWinRmHttps ?? false,
                MachineTemplateAdLinked = deviceTemplateAdLinked,
                UserTemplateAdLinked = userTemplateAdLinked,

                // Re-assessed every cycle, so the agent always sees the device's current assurance.
                DeviceIdentityAssurance = device.IdentityAssurance.ToString(),
                MacProfile = macAgentConfig,
            },
        });
    }

    // ── MAC profile ───────────────────────────────────────────────────────────

    private static bool IsMacPlatform(string? platform)
        => platform is not null && (
            platform.Contains("mac", StringComparison.OrdinalIgnoreCase) ||
            platform.Contains("darwin", StringComparison.OrdinalIgnoreCase));

    private static async Task<IResult> GetMacProfileAsync(
        Guid id,
        IDeviceRepository devices,
        IAgentGroupRepository groups,
        ICertificateRepository certs,
        AgentGroupProfileService macProfiles,
        ILicenseService license,
        HttpContext http,
        CancellationToken ct)
    {
        var device = await devices.GetByIdAsync(id, ct);
        if (device is null) return Results.NotFound();
        if (device.IsDecommissioned)
            return Results.Problem("Device is decommissioned.", statusCode: 403);

        // Same pinned-certificate ownership check as the heartbeat.
        if (!await CallerOwnsDeviceAsync(device, certs, http, ct))
            return Results.Problem("Device does not belong to the authenticated agent.", statusCode: 403);

        if (!IsMacPlatform(device.Platform) || device.GroupId is null)
            return Results.NotFound();

        var group = await groups.GetByIdAsync(device.GroupId.Value, ct);
        if (group is null || !group.MacProfileEnabled)
            return Results.NotFound();

        try
        {
            var profile = await macProfiles.BuildAsync(group, license.GetConstraints().LicensedTo, ct);

            return Results.File(
                Encoding.UTF8.GetBytes(profile.Xml),
                contentType: "application/x-apple-aspen-config",
                fileDownloadName: profile.FileName);
        }
        catch (AgentGroupProfileService.NotAvailableException ex)
        {
            return Results.Problem(ex.Message, statusCode: 409);
        }
    }

    // ── Enroll ────────────────────────────────────────────────────────────────

    private static async Task<IResult> EnrollAsync(
        EnrollBody body,
        EnrollmentService enrollment,
        IDeviceRepository devices,
        ICertificateRepository certs,
        HttpContext http,
        CancellationToken ct)
    {
        var callerFqdn = http.Items[AgentCallerFqdnKey] as string ?? "unknown";

        if (string.IsNullOrWhiteSpace(body.CsrPem))
            return Results.Problem("CsrPem is required.", statusCode: 400);
        if (body.TemplateId == Guid.Empty)
            return Results.Problem("TemplateId is required.", statusCode: 400);

        // Optional DeviceId — when the agent provides one it must be one of this caller's own devices.
        // Without this check any authenticated agent could set DeviceId to any other identifier and
        // steal renewals or plant certificates under an existing device record.
        var deviceOwnershipProven = false;

        if (body.DeviceId is { } claimedDeviceId && claimedDeviceId != Guid.Empty)
        {
            var claimed = await devices.GetByIdAsync(claimedDeviceId, ct);
            if (claimed is null || !await CallerOwnsDeviceAsync(claimed, certs, http, ct))
                return Results.Problem("DeviceId does not belong to the authenticated agent.", statusCode: 403);

            // Proven by certificate only when the caller's pinned certificate was issued to this very
            // device, not when ownership fell back to matching the name.
            deviceOwnershipProven = await CallerDeviceIdAsync(certs, http, ct) == claimed.Id;
        }

        // A Kerberos user proof is optional; when present it is recorded with the request.
        ClaimsPrincipal? negotiated = null;

        if (http.Request.Headers.Authorization.Any(h => h?.StartsWith("Negotiate ",
                StringComparison.OrdinalIgnoreCase) == true))
        {
            var probe = await ReadNegotiatedPrincipalAsync(http);
            negotiated = probe;
        }

        string? kerberosSid  = null;
        string? kerberosName = null;
        if (AuthenticatedUserPrincipal.TryRead(negotiated, out var user))
        {
            kerberosSid  = user.Sid;
            kerberosName = user.AccountName;
        }

        var submission = new EnrollmentSubmission
        {
            CsrPem       = body.CsrPem,
            TemplateId   = body.TemplateId,
            DeviceId     = body.DeviceId,
            Metadata     = body.Metadata ?? new Dictionary<string, string>(),
            Protocol     = EnrollmentProtocol.Agent,
            RequestedBy  = $"agent:{callerFqdn}",

            RequestorIpAddress     = http.Connection.RemoteIpAddress?.ToString(),
            AuthenticatedUserSid     = kerberosSid,
            AuthenticatedUserAccount = kerberosName,

            DeviceOwnershipProvenByCertificate = deviceOwnershipProven,
        };

        var outcome = await enrollment.EnrollAsync(submission, false, ct);

        if (kerberosSid is not null)
            http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Syvanex.TeldaBex.Agent.Kerberos")
                .LogInformation("Enrolment from {Caller} carried a Kerberos user proof: {Account} ({Sid}).",
                    callerFqdn, kerberosName, kerberosSid);

        // An issued certificate is returned inline.
        object? certBody = null;

        if (outcome.Certificate is { } cert)
            certBody = new
            {
                cert.SerialNumber,
                cert.Thumbprint,
                certificatePem = cert.Certificate.CertificatePem,
                chainPem       = cert.ChainPem,
                notBefore      = cert.Certificate.NotBefore,
                notAfter       = cert.Certificate.NotAfter,
            };

        var wire = new
        {
            requestId = outcome.RequestId,
            status    = outcome.Status.ToString(),
            certificate = certBody,
            reason    = outcome.Reason,
        };

        return outcome.Status switch
        {
            EnrollmentOutcome.OutcomeStatus.Issued            => Results.Created($"/agent/enrollment/{outcome.RequestId}", wire),
            EnrollmentOutcome.OutcomeStatus.PendingApproval   => Results.Accepted($"/agent/enrollment/{outcome.RequestId}", wire),
            EnrollmentOutcome.OutcomeStatus.Rejected          => Results.UnprocessableEntity(wire),
            _                                                 => Results.Ok(wire),
        };
    }

    // ── Enrollment status ─────────────────────────────────────────────────────

    private static async Task<IResult> GetEnrollmentStatusAsync(
        Guid id,
        IEnrollmentRequestRepository requests,
        ICertificateRepository certs,
        ICaEngine ca,
        HttpContext http,
        CancellationToken ct)
    {
        var request = await requests.GetByIdAsync(id, ct);
        if (request is null)
            return Results.NotFound();

        // Only the agent that issued the request may query its status. Otherwise any authenticated
        // agent could read another device's pending enrolment and, once issued, download its
        // certificate and chain from this endpoint.
        var callerFqdn = http.Items[AgentCallerFqdnKey] as string;
        if (string.IsNullOrWhiteSpace(callerFqdn) ||
            !string.Equals(request.RequestedBy, $"agent:{callerFqdn}", StringComparison.OrdinalIgnoreCase))
        {
            // 404 rather than 403: the ID must not be usable to enumerate who has requests in flight.
            return Results.NotFound();
        }

        var wireStatus = request.Status switch
        {
            EnrollmentRequestStatus.Pending   => nameof(EnrollmentRequestStatus.Pending),
            EnrollmentRequestStatus.Approved  => "Issued",
            EnrollmentRequestStatus.Rejected  => nameof(EnrollmentRequestStatus.Rejected),
            EnrollmentRequestStatus.Cancelled => nameof(EnrollmentRequestStatus.Cancelled),
            _                                 => request.Status.ToString(),
        };

        // Once a certificate has been issued for the request, it is returned with its chain.
        object? certBody = null;
        if (!string.IsNullOrWhiteSpace(request.IssuedCertificateSerial))
        {
            var cert = await certs.GetBySerialAsync(request.IssuedCertificateSerial, ct);
            if (cert is not null)
                certBody = new
                {
                    cert.SerialNumber,
                    cert.Thumbprint,
                    certificatePem = cert.CertificatePem,
                    chainPem       = await ca.BuildChainPemAsync(cert.CertificatePem, ct),
                    cert.NotBefore,
                    cert.NotAfter,
                };
        }

        return Results.Ok(new
        {
            requestId        = request.Id,
            status           = wireStatus,
            templateId       = request.TemplateId,
            deviceId         = request.DeviceId,
            requestedBy      = request.RequestedBy,
            requestedAt      = request.RequestedAt,
            reviewedAt       = request.ReviewedAt,
            reviewComment    = request.ReviewComment,
            certificate      = certBody,
        });
    }

    // ── mTLS renew ────────────────────────────────────────────────────────────

    private static async Task<IResult> RenewMtlsAsync(
        MtlsRenewBody body,
        ICaEngine ca,
        IAgentIdentityCaService agentCaSvc,
        IAuditRepository audit,
        ICertificateRepository certs,
        IDeviceRepository devices,
        ILogger<Program> logger,
        HttpContext http,
        CancellationToken ct)
    {
        // 1. Caller authentication is enforced upstream by AgentMtlsFilter on the mTLS port.
        var callerFqdn = http.Items[AgentCallerFqdnKey] as string ?? "unknown";

        // 1b. When the agent asks for it, also require a Kerberos machine credential; it decides the
        //     device's identity assurance below.
        ClaimsPrincipal? negotiated = null;
        if (http.Request.Headers.ContainsKey(KerberosRequestedHeader))
        {
            negotiated = await ReadNegotiatedPrincipalAsync(http);
            if (!AuthenticatedMachinePrincipal.TryRead(negotiated, out _))
                return Results.Challenge(properties: null, authenticationSchemes: ["Negotiate"]);
        }

        // 2. Validate CSR.
        if (string.IsNullOrWhiteSpace(body.CsrPem))
            return Results.Problem("csrPem is required.", statusCode: 400);

        ParsedCsr parsedCsr;
        try { parsedCsr = ca.ParseCsr(body.CsrPem); }
        catch (Exception ex) { return Results.Problem($"CSR parse failed: {ex.Message}", statusCode: 400); }

        // The CN must be this agent's authenticated FQDN or its device's current name. Trusting the CSR
        // CN would let one agent request a certificate in another agent's name.
        var csrCn = parsedCsr.SubjectDn.Split(',', StringSplitOptions.TrimEntries)
            .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            ?["CN=".Length..];

        // After a rename the FQDN in the presented certificate is stale; accept the CN when it is the name
        // now stored for the device that certificate was issued to.
        if (csrCn is not null && !csrCn.Equals(callerFqdn, StringComparison.OrdinalIgnoreCase))
        {
            var isOwnCurrentName = await CsrCnIsThisAgentsOwnCurrentNameAsync(csrCn, certs, devices, http, ct);
            if (!isOwnCurrentName)
                return Results.Problem(
                    $"CSR CN '{csrCn}' does not match authenticated caller FQDN '{callerFqdn}'.",
                    statusCode: 403);
        }

        // 3. The mTLS identity certificate is always signed under the agent identity CA.
        var agentCa = await agentCaSvc.GetOrProvisionAsync(ct);

        CertificateIssuanceResult result;
        try
        {
            result = await ca.IssueAsync(new CertificateIssuanceRequest
            {
                CsrPem               = body.CsrPem,
                TemplateId           = BuiltInTemplates.AgentMtlsId,
                IssuingCaId          = agentCa.Id,
                AllowAgentIdentityCa = true,
                Protocol             = EnrollmentProtocol.AgentMtls,
                Metadata             = new Dictionary<string, string> { ["renewal"] = "true", ["fqdn"] = csrCn ?? callerFqdn },
            }, ct);
        }
        catch (Exception ex)
        {
            return Results.Problem($"Certificate renewal failed: {ex.Message}", statusCode: 500);
        }

        // Link the renewed certificate to the caller's device: preferably through the pinned serial,
        // otherwise by the caller's FQDN. Without a link, later ownership checks fall back to names.
        var deviceId = await CallerDeviceIdAsync(certs, http, ct)
                       ?? (await devices.GetByFqdnAsync(callerFqdn, ct))?.Id;

        if (deviceId.HasValue)
        {
            result.Certificate.DeviceId = deviceId.Value;
            await certs.UpdateAsync(result.Certificate, ct);
        }
        else
        {
            logger.LogWarning(
                "Renewed mTLS certificate {Serial} for '{Fqdn}' could not be linked to a device; ownership checks will fall back to CN matching, which breaks if the device is renamed.",
                result.SerialNumber,
                callerFqdn);
        }

        // Re-evaluate the device's identity assurance against the Kerberos proof of this request, since
        // AD-linked templates key their approval off it.
        var deviceForAssurance = deviceId.HasValue ? await devices.GetByIdAsync(deviceId.Value, ct) : null;
        if (deviceForAssurance is not null)
        {
            ApplyMachineAssurance(deviceForAssurance, negotiated, logger);
            await devices.UpdateAsync(deviceForAssurance, ct);
        }
        else
        {
            logger.LogWarning(
                "Re-key for '{Fqdn}' could not be resolved to a device, so its identity assurance was not " +
                "re-evaluated. If that device is marked Authenticated it keeps a SID it may no longer be " +
                "able to prove, and AD-linked templates will keep issuing for it.",
                callerFqdn);
        }

        await audit.AddAsync(
            new AuditLogEntry
            {
                EventType      = "Agent.MtlsCertRenewed",
                ActorIdentity  = $"agent:{callerFqdn}",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                Description    = $"Agent '{callerFqdn}' renewed mTLS certificate " +
                                 $"(serial={result.SerialNumber}).",
            }, ct);

        var agentIdentityCaBundlePem = await agentCaSvc.GetTrustBundlePemAsync(ct);

        return Results.Ok(new
        {
            certificatePem = result.Certificate.CertificatePem,
            chainPem       = result.ChainPem,
            serialNumber   = result.SerialNumber,
            thumbprint     = result.Thumbprint,
            notBefore      = result.Certificate.NotBefore,
            notAfter       = result.Certificate.NotAfter,
            agentIdentityCaBundlePem,
        });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string HashToken(string rawToken)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawToken));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
