/*
 * Registers and updates managed machines through an API key, lists and fetches them, and answers
 * their check-ins with pending commands and agent settings. Registration matches an incoming
 * machine to a stored one by hardware UUID, then by FQDN. A matched machine is updated only if the
 * same API key registered it and it is not decommissioned. A new machine is created only if the
 * active count is below the licence hard cap, and it is stamped with the caller's key. Heartbeats
 * later use that stamp to scope the machine to its key.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;
using Syvanex.TeldaBex.Web.ApiSurface.Contracts;
using Microsoft.AspNetCore.Http.HttpResults;
using Results = Microsoft.AspNetCore.Http.Results;

namespace Syvanex.TeldaBex.Web.ApiSurface.Endpoints;

/// <summary>
/// Handlers are private and receive their services through minimal-API parameter binding, so they
/// are reachable only through the routes mapped below.
/// </summary>
public static class DeviceEndpoints
{
    /// <summary>
    /// The {id:guid} route constraint means a non-GUID id never reaches a handler. Returning the
    /// builder lets the caller chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits this prefix and tag.
        var group = app.MapGroup("/api/v1/devices")
            .WithTags("Devices");

        // GET /api/v1/devices
        group.MapGet("/", ListAsync)
            .RequireAuthorization("teldabex:read")
            .WithName("ListDevices");

        // GET /api/v1/devices/{id}
        group.MapGet("/{id:guid}", GetAsync)
            .RequireAuthorization("teldabex:read")
            .WithName("GetDevice");

        // POST /api/v1/devices — register or update a device.
        // This activates the device on the license seat counter.
        group.MapPost("/", RegisterAsync)
            .RequireAuthorization("teldabex:enroll")
            .WithName("RegisterDevice");

        // POST /api/v1/devices/{id}/heartbeat
        group.MapPost("/{id:guid}/heartbeat", HeartbeatAsync)
            .RequireAuthorization("teldabex:enroll")
            .WithName("DeviceHeartbeat");

        // Returns the original builder rather than the group, so later mappings on it do not pick
        // up the device prefix.
        return app;
    }

    private static async Task<IResult> ListAsync(
        IDeviceRepository repo,
        bool? activeOnly,
        CancellationToken ct)
    {
        // Only an explicit true filters the list; a missing or false query value returns every
        // device.
        var devices = activeOnly == true
            ? await repo.GetActiveAsync(ct)
            : await repo.GetAllAsync(ct);

        return Results.Ok(devices.Select(d => d.ToResponse()).ToList());
    }

    private static async Task<IResult> GetAsync(
        Guid id,
        IDeviceRepository repo,
        CancellationToken ct)
    {
        var device = await repo.GetByIdAsync(id, ct);
        // An unknown id gives an empty 404 rather than a problem body.
        return device is null ? Results.NotFound() : Results.Ok(device.ToResponse());
    }

    /// <summary>
    /// Returns 409 when the device belongs to another key or was decommissioned, 200 with an update
    /// when the caller already owns it, and 403 when the seat cap is reached. Otherwise it creates
    /// the device and returns 201. Each successful path writes one audit entry.
    /// </summary>
    private static async Task<IResult> RegisterAsync(
        RegisterDeviceRequest body,
        IDeviceRepository repo,
        IAuditRepository audit,
        ILicenseService license,
        HttpContext http,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(body.Fqdn))
            throw new ArgumentException("Fqdn is required.");

        // The hardware UUID takes priority. The FQDN lookup runs only when no UUID was given or it
        // matched nothing, so a renamed machine with a stable UUID is still found.
        Device? existing = null;
        if (!string.IsNullOrWhiteSpace(body.HardwareUuid))
            existing = await repo.GetByHardwareUuidAsync(body.HardwareUuid, ct);
        existing ??= await repo.GetByFqdnAsync(body.Fqdn, ct);

        // The caller's key id is compared with the stored owner below and is stamped onto new
        // devices.
        var caller = http.GetCaller();

        // API key registration must never hijack a device that belongs to the agent
        // enrollment system (identified by hardware UUID match). Two device pools
        // exist: agent-managed devices and API-key-managed devices. Keep them separate.
        if (existing is not null &&
            (existing.RegisteredByApiKeyId is null ||
             existing.RegisteredByApiKeyId != caller.ApiKeyId))
            return Results.Problem(
                title: "Device is not managed by this API key",
                detail: $"A device named '{body.Fqdn}' (or with that hardware UUID) already exists and was not registered by this API key. Agent-enrolled devices cannot be registered through the API.",
                statusCode: StatusCodes.Status409Conflict,
                type: "https://docs.example/errors/device-not-owned");

        if (existing is not null)
        {
            // This check runs after ownership, so a decommissioned device owned by another key
            // gets the ownership conflict instead.
            if (existing.IsDecommissioned)
                return Results.Problem(
                    title: "Device was deleted by an administrator",
                    detail: $"Device '{existing.Fqdn}' was deleted in the console and cannot be re-registered through the API.",
                    statusCode: StatusCodes.Status409Conflict,
                    type: "https://docs.example/errors/device-deleted");

            // The FQDN is always overwritten, so a device found by UUID takes the name from the
            // request.
            existing.Fqdn = body.Fqdn;
            // A field left null in the request keeps its stored value instead of being cleared.
            existing.Platform = body.Platform ?? existing.Platform;
            existing.OsVersion = body.OsVersion ?? existing.OsVersion;
            existing.HardwareUuid = body.HardwareUuid ?? existing.HardwareUuid;
            existing.Domain = body.Domain ?? existing.Domain;
            // Re-registration marks the device active again and returns before the seat count
            // below is checked.
            existing.IsActive = true;
            await repo.UpdateAsync(existing, ct);
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "Device.Reregistered",
                ActorIdentity = caller.Identity,
                ActorIpAddress = caller.IpAddress,
                ResourceId = existing.Id,
                ResourceType = "Device",
                Description = $"Device '{existing.Fqdn}' re-registered."
            }, ct);
            return Results.Ok(existing.ToResponse());
        }

        // Only brand-new devices reach this seat check.
        var constraints = license.GetConstraints();
        if (!constraints.HasUnlimitedDevices)
        {
            var activeCount = await repo.CountActiveAsync(ct);
            // The hard cap allows 10% over the licensed count, rounded up. For example, 25
            // licensed devices gives 27.5, so the cap is 28. New registrations are refused once 28
            // devices are active.
            var hardCap = (int)Math.Ceiling(constraints.MaxDevices * 1.10);
            if (activeCount >= hardCap)
            {
                return Results.Problem(
                    title: "Device limit exceeded",
                    detail: $"Your {constraints.Tier} license allows up to {constraints.MaxDevices} devices " +
                            $"(hard cap at 110% = {hardCap}). " +
                            $"Current active device count: {activeCount}. " +
                            "Decommission unused devices or upgrade your license pack.",
                    statusCode: StatusCodes.Status403Forbidden,
                    type: "https://docs.example/errors/device-limit-exceeded");
            }
        }

        // The device's owning API key is set only here, at creation. Heartbeats and
        // re-registrations then accept only that key.
        var device = new Device
        {
            Fqdn = body.Fqdn,
            Platform = body.Platform,
            OsVersion = body.OsVersion,
            HardwareUuid = body.HardwareUuid,
            Domain = body.Domain,
            IsActive = true,
            RegisteredByApiKeyId = caller.ApiKeyId
        };

        await repo.SaveAsync(device, ct);
        await audit.AddAsync(new AuditLogEntry
        {
            EventType = "Device.Registered",
            ActorIdentity = caller.Identity,
            ActorIpAddress = caller.IpAddress,
            ResourceId = device.Id,
            ResourceType = "Device",
            Description = $"Device '{device.Fqdn}' registered."
        }, ct);
        // The Location path is built from the id that is read back after SaveAsync.
        return Results.Created($"/api/v1/devices/{device.Id}", device.ToResponse());
    }

    /// <summary>
    /// Records the check-in and returns the device's pending command along with the agent settings.
    /// System defaults supply every setting except the two renewal thresholds, which may come from
    /// the device's group templates.
    /// </summary>
    private static async Task<IResult> HeartbeatAsync(
        Guid id,
        HeartbeatRequest body,
        IDeviceRepository repo,
        ISystemSettingsRepository settingsRepo,
        IAgentGroupRepository groups,
        ITemplateRepository templates,
        HttpContext http,
        CancellationToken ct)
    {
        var caller = http.GetCaller();
        var device = await repo.GetByIdAsync(id, ct);
        // Scope devices to the API key that registered them.
        // Agent-enrolled devices have RegisteredByApiKeyId == null, so any
        // API key call for those device IDs will 404 rather than leaking data.
        if (device is null ||
            device.RegisteredByApiKeyId is null ||
            device.RegisteredByApiKeyId != caller.ApiKeyId)
            return Results.NotFound();
        // Ownership is checked first, so another key gets a 404 even for a decommissioned device.
        if (device.IsDecommissioned)
            return Results.Problem(title: "Device was deleted by an administrator",
                detail: $"Device '{device.Fqdn}' was deleted in the console.",
                statusCode: StatusCodes.Status409Conflict,
                type: "https://docs.example/errors/device-deleted");

        // The heartbeat is stored before the settings are assembled, so the check-in is recorded
        // even if a later lookup fails.
        await repo.AddHeartbeatAsync(new DeviceHeartbeat
        {
            DeviceId = id,
            AgentVersion = body.AgentVersion,
            IpAddress = caller.IpAddress
        }, ct);

        var agentDefaults = await settingsRepo.GetAgentDefaultsAsync(ct);

        // Per-kind renewal thresholds come from the templates of the device's
        // assigned agent group, falling back to the historical 30-day default
        // when no group/template is wired.
        var machineRenewalThresholdDays = 30;
        // A group is consulted only when it exists and has enrollment enabled. The machine and
        // user thresholds are resolved independently, so each one keeps 30 if its template id is
        // unset or its template is missing.
        var userRenewalThresholdDays    = 30;
        if (device.GroupId is Guid groupId)
        {
            var group = await groups.GetByIdAsync(groupId, ct);
            if (group?.EnrollmentEnabled == true)
            {
                if (group.MachineTemplateId is Guid mtId)
                {
                    var mt = await templates.GetByIdAsync(mtId, ct);
                    if (mt is not null) machineRenewalThresholdDays = mt.RenewalThresholdDays;
                }
                if (group.UserTemplateId is Guid utId)
                {
                    var ut = await templates.GetByIdAsync(utId, ct);
                    if (ut is not null) userRenewalThresholdDays = ut.RenewalThresholdDays;
                }
            }
        }

        // This handler never clears PendingCommand, so a command that is set is returned on every
        // heartbeat until it is changed.
        var response = new HeartbeatResponse
        {
            PendingCommand = device.PendingCommand == AgentCommand.None ? "None" : device.PendingCommand.ToString(),
            AgentSettings = new AgentSettingsDto
            {
                HeartbeatIntervalSeconds     = agentDefaults.HeartbeatIntervalSeconds,
                EnrollmentPollIntervalSeconds = agentDefaults.EnrollmentPollIntervalSeconds,
                RenewalCheckIntervalSeconds  = agentDefaults.RenewalCheckIntervalSeconds,
                MachineRenewalThresholdDays  = machineRenewalThresholdDays,
                UserRenewalThresholdDays     = userRenewalThresholdDays,
                RequestTimeoutSeconds        = agentDefaults.RequestTimeoutSeconds,
                RejectedRetrySeconds         = agentDefaults.RejectedRetrySeconds,
                MachineSubjectTemplate       = agentDefaults.MachineSubjectTemplate,
                MachineSanTemplates          = agentDefaults.MachineSanTemplates,
                MachineKeySize               = agentDefaults.MachineKeySize,
                MachineTemplateId            = agentDefaults.MachineTemplateId,
                UserSubjectTemplate          = agentDefaults.UserSubjectTemplate,
                UserSanTemplates             = agentDefaults.UserSanTemplates,
                UserKeySize                  = agentDefaults.UserKeySize,
                UserTemplateId               = agentDefaults.UserTemplateId,
            }
        };

        return Results.Ok(response);
    }
}
