/*
 * Registers the back-office HTTP routes for approval rules, agents and agent groups as extension
 * methods on WebApplication. Each Map method opens a route group under /bff that requires the
 * BffAuth policy and has antiforgery disabled. Handlers get repositories and services by
 * dependency injection, load the target record, change it, persist it through its repository and
 * then write an audit entry naming the signed-in user, or "admin" when the identity has no name.
 * Agent actions only record a pending command, its UTC time and a matching status on the stored
 * device. Responses are shaped by MapAgentDevice and MapAgentGroup, and the private Blank helper
 * normalises optional group text.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Apple;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    // ── Approval Rules ────────────────────────────────────────────────────────

    public static void MapApprovalRuleEndpoints(this WebApplication app)
    {
        // Every route below inherits the BffAuth policy and skips antiforgery validation; the
        // {id:guid} constraints mean a non-GUID segment never reaches a handler and routing
        // answers 404 instead.
        var group = app.MapGroup("/bff/approval-rules")
            .RequireAuthorization("BffAuth")
            .DisableAntiforgery();

        // DELETE — remove an approval rule.
        group.MapDelete("/{id:guid}", async (
            Guid id,
            IEnrollmentApprovalRuleRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            // A missing rule ends the request with 404 before anything is audited or deleted.
            var rule = await repo.GetByIdAsync(id, ct);
            if (rule is null)
                return Results.NotFound();

            // The same fallback appears in every mutating handler, so audit entries always carry a
            // non-null actor even when the principal has no Name claim.
            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "ApprovalRule.Deleted",
                ActorIdentity = actor,
                ResourceId   = rule.Id,
                ResourceType = "EnrollmentApprovalRule",
                Description  = $"Approval rule '{rule.Name}' deleted by '{actor}'.",
            }, ct);

            // The audit entry is written first and the rule removed second, so the description is
            // built from the rule's name while the record still exists in the repository.
            await repo.DeleteAsync(rule, ct);
            return Results.NoContent();
        });
    }

    // ── Agents ────────────────────────────────────────────────────────────────

    public static void MapAgentEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/bff/agents")
            .RequireAuthorization("BffAuth")
            .DisableAntiforgery();

        // GET — paged, filtered list of agents.
        group.MapGet("/", async (
            IDeviceRepository repo,
            ICertificateRepository certRepo,
            int page = 1,
            int pageSize = 25,
            string? search = null,
            Guid? groupId = null,
            bool ungrouped = false,
            string? status = null,
            string? platform = null,
            string? agentVersion = null,
            CancellationToken ct = default) =>
        {
            // Status is matched case-insensitively against AgentStatus; a blank or unrecognised
            // value becomes null, which drops the status filter rather than failing. For example
            // "offline" parses to Offline, while "foo" lists agents of every status.
            AgentStatus? statusFilter =
                !string.IsNullOrWhiteSpace(status) && Enum.TryParse<AgentStatus>(status, true, out var parsed)
                    ? parsed
                    : null;

            // Page and pageSize go into the filter exactly as supplied; no clamping happens here,
            // and the same values are echoed back in the response.
            var filter = new DeviceListFilter(page, pageSize, search, groupId, statusFilter, platform, agentVersion, ungrouped);
            var (items, total) = await repo.QueryPagedAsync(filter, ct);

            // Certificate counts are fetched once for just the ids on this page rather than per
            // device; a device absent from the returned dictionary is shown with 0 active
            // certificates.
            var counts = await certRepo.GetActiveCertCountsByDeviceIdsAsync(items.Select(d => d.Id).ToList(), ct);
            foreach (var device in items)
                device.ActiveCertificateCount = counts.TryGetValue(device.Id, out var count) ? count : 0;

            return Results.Ok(new PagedResult<object>
            {
                Items    = items.Select(MapAgentDevice).ToList(),
                Total    = total,
                Page     = page,
                PageSize = pageSize,
            });
        });

        // GET — status counts for the dashboard.
        group.MapGet("/summary", async (
            IDeviceRepository repo,
            CancellationToken ct) =>
        {
            // The dashboard "pending" figure merges both pending states, so 3 agents awaiting
            // re-enrolment plus 2 awaiting deletion are reported as pending 5.
            var summary = await repo.GetStatusSummaryAsync(ct);
            return Results.Ok(new
            {
                total    = summary.Total,
                online   = summary.Online,
                offline  = summary.Offline,
                disabled = summary.Disabled,
                pending  = summary.PendingReenroll + summary.PendingDelete,
            });
        });

        // GET — single agent.
        group.MapGet("/{id:guid}", async (
            Guid id,
            IDeviceRepository repo,
            ICertificateRepository certRepo,
            CancellationToken ct) =>
        {
            var device = await repo.GetByIdAsync(id, ct);
            if (device is null)
                return Results.NotFound();

            // This overload returns counts for all devices, and only the entry for this device is
            // read; a missing entry means 0.
            var counts = await certRepo.GetActiveCertCountsByDeviceAsync(ct);
            device.ActiveCertificateCount = counts.TryGetValue(device.Id, out var count) ? count : 0;
            return Results.Ok(MapAgentDevice(device));
        });

        // POST — disable the agent.
        group.MapPost("/{id:guid}/disable", async (
            Guid id,
            IDeviceRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var device = await repo.GetByIdAsync(id, ct);
            if (device is null)
                return Results.NotFound();

            // Disabling does not contact the agent: it queues the Disable command with a UTC
            // timestamp and marks the stored status Disabled at once, then persists before
            // auditing.
            device.PendingCommand   = AgentCommand.Disable;
            device.PendingCommandAt = DateTime.UtcNow;
            device.AgentStatus      = AgentStatus.Disabled;
            await repo.UpdateAsync(device, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "Agent.Disabled",
                ActorIdentity = actor,
                ResourceId   = device.Id,
                ResourceType = "Device",
                Description  = $"Agent on '{device.Fqdn}' disabled by '{actor}'.",
            }, ct);

            return Results.Ok(MapAgentDevice(device));
        });

        // POST — re-enable the agent.
        group.MapPost("/{id:guid}/enable", async (
            Guid id,
            IDeviceRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var device = await repo.GetByIdAsync(id, ct);
            if (device is null)
                return Results.NotFound();

            // Re-enabling queues Enable and sets the stored status to Offline, not Online.
            device.PendingCommand   = AgentCommand.Enable;
            device.PendingCommandAt = DateTime.UtcNow;
            device.AgentStatus      = AgentStatus.Offline;
            await repo.UpdateAsync(device, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "Agent.Enabled",
                ActorIdentity = actor,
                ResourceId   = device.Id,
                ResourceType = "Device",
                Description  = $"Agent on '{device.Fqdn}' re-enabled by '{actor}'.",
            }, ct);

            return Results.Ok(MapAgentDevice(device));
        });

        // POST — clear the agent's state and have it enrol again.
        group.MapPost("/{id:guid}/clear-and-reenroll", async (
            Guid id,
            IDeviceRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var device = await repo.GetByIdAsync(id, ct);
            if (device is null)
                return Results.NotFound();

            // The command, its timestamp and the PendingReenroll status are saved together in one
            // update so the stored status matches the queued command.
            device.PendingCommand   = AgentCommand.ClearAndReenroll;
            device.PendingCommandAt = DateTime.UtcNow;
            device.AgentStatus      = AgentStatus.PendingReenroll;
            await repo.UpdateAsync(device, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "Agent.ClearAndReenroll",
                ActorIdentity = actor,
                ResourceId   = device.Id,
                ResourceType = "Device",
                Description  = $"Clear-and-re-enrol command issued for agent '{device.Fqdn}' by '{actor}'.",
            }, ct);

            return Results.Ok(MapAgentDevice(device));
        });

        // DELETE — decommission the agent.
        group.MapDelete("/{id:guid}", async (
            Guid id,
            IDeviceRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var device = await repo.GetByIdAsync(id, ct);
            if (device is null)
                return Results.NotFound();

            // Deletion is a soft delete: the device row is updated, not removed, with the Uninstall
            // command queued, status PendingDelete, the decommission flag set and a UTC
            // decommission time; the response is 204 with no body.
            device.PendingCommand   = AgentCommand.Uninstall;
            device.PendingCommandAt = DateTime.UtcNow;
            device.AgentStatus      = AgentStatus.PendingDelete;
            device.IsDecommissioned = true;
            device.DecommissionedAt = DateTime.UtcNow;
            await repo.UpdateAsync(device, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "Agent.Deleted",
                ActorIdentity = actor,
                ResourceId   = device.Id,
                ResourceType = "Device",
                Description  = $"Agent '{device.Fqdn}' decommissioned by '{actor}'.",
            }, ct);

            return Results.NoContent();
        });

        // PUT — assign the agent to a group manually, or release it to automatic assignment.
        group.MapPut("/{id:guid}/group", async (
            Guid id,
            AssignGroupBody body,
            IDeviceRepository repo,
            IAgentGroupRepository groupRepo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var device = await repo.GetByIdAsync(id, ct);
            if (device is null)
                return Results.NotFound();

            // A supplied GroupId must name an existing group, otherwise 404 with a problem body
            // and the device is left unchanged; a valid id pins the device to that group in Manual
            // mode.
            if (body.GroupId.HasValue)
            {
                var agentGroup = await groupRepo.GetByIdAsync(body.GroupId.Value, ct);
                if (agentGroup is null)
                    return Results.Problem("Group not found.", statusCode: 404);
                device.GroupId             = agentGroup.Id;
                device.GroupAssignmentMode = GroupAssignmentMode.Manual;
            }
            else
            {
                // An absent GroupId clears the group and hands the device back to automatic
                // assignment.
                device.GroupId             = null;
                device.GroupAssignmentMode = GroupAssignmentMode.Auto;
            }

            await repo.UpdateAsync(device, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "Agent.GroupAssigned",
                ActorIdentity = actor,
                ResourceId   = device.Id,
                ResourceType = "Device",
                Description  = body.GroupId.HasValue
                    ? $"Agent '{device.Fqdn}' manually assigned to group '{body.GroupId}'."
                    : $"Agent '{device.Fqdn}' removed from group (released to auto).",
            }, ct);

            return Results.Ok(MapAgentDevice(device));
        });
    }

    // ── Agent Groups ──────────────────────────────────────────────────────────

    public static void MapAgentGroupEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/bff/agent-groups")
            .RequireAuthorization("BffAuth")
            .DisableAntiforgery();

        // GET — all groups with their rules.
        group.MapGet("/", async (
            IAgentGroupRepository repo,
            CancellationToken ct) =>
        {
            // Every group is loaded together with its rules and mapped one by one; an empty
            // repository yields an empty JSON array.
            var groups = await repo.GetAllWithRulesAsync(ct);
            return Results.Ok(groups.Select(MapAgentGroup).ToList());
        });

        // GET — single group.
        group.MapGet("/{id:guid}", async (
            Guid id,
            IAgentGroupRepository repo,
            CancellationToken ct) =>
        {
            var agentGroup = await repo.GetByIdWithRulesAsync(id, ct);
            return agentGroup is null ? Results.NotFound() : Results.Ok(MapAgentGroup(agentGroup));
        });

        // POST — create a group.
        group.MapPost("/", async (
            AgentGroupBody body,
            IAgentGroupRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            // Name is always mandatory; other fields may be omitted and take the defaults below,
            // except that an enabled macOS profile also needs an SSID.
            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Problem("Name is required.", statusCode: 400);

            // One timestamp is used for both CreatedAt and UpdatedAt so a new group shows them
            // equal.
            var now = DateTime.UtcNow;
            // Omitted booleans and numbers take fixed defaults, for example Priority 100 and
            // auto-join on. Text fields run through Blank, so "  WPA3 " is stored as "WPA3" while
            // "   " becomes null and falls back to "WPA2".
            var agentGroup = new AgentGroup
            {
                Name                              = body.Name.Trim(),
                Description                       = body.Description?.Trim(),
                MachineTemplateId                 = body.MachineTemplateId,
                UserTemplateId                    = body.UserTemplateId,
                Priority                          = body.Priority ?? 100,
                EnrollmentEnabled                 = body.EnrollmentEnabled ?? true,
                EnableWinRmHttps                  = body.EnableWinRmHttps ?? false,
                MacProfileEnabled                 = body.MacProfileEnabled ?? false,
                MacProfileSsid                    = body.MacProfileSsid?.Trim(),
                MacProfileEncryptionType          = Blank(body.MacProfileEncryptionType) ?? "WPA2",
                MacProfileTrustedServerNames      = body.MacProfileTrustedServerNames?.Trim(),
                MacProfileAutoJoin                = body.MacProfileAutoJoin ?? true,
                MacProfileHiddenNetwork           = body.MacProfileHiddenNetwork ?? false,
                MacProfileExtraCaIds              = Blank(body.MacProfileExtraCaIds),
                MacProfileExtraCaPems             = Blank(body.MacProfileExtraCaPems),
                MacProfileAuthMode                = Blank(body.MacProfileAuthMode) ?? "MachineAndLoginWindow",
                MacProfileDisableMacRandomization = body.MacProfileDisableMacRandomization ?? true,
                CreatedAt                         = now,
                UpdatedAt                         = now,
            };
            if (agentGroup.MacProfileEnabled && string.IsNullOrWhiteSpace(agentGroup.MacProfileSsid))
                return Results.Problem("A Wi-Fi network name is required when the macOS configuration profile is enabled.", statusCode: 400);
            // The group is saved before auditing because the audit entry and Location header use
            // agentGroup.Id, read after the save.
            await repo.SaveAsync(agentGroup, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "AgentGroup.Created",
                ActorIdentity = actor,
                ResourceId   = agentGroup.Id,
                ResourceType = "AgentGroup",
                Description  = $"Agent group '{agentGroup.Name}' created.",
            }, ct);

            // The group is re-read with its rules so the 201 response has the same shape as the
            // GET endpoints.
            var created = await repo.GetByIdWithRulesAsync(agentGroup.Id, ct);
            return Results.Created($"/bff/agent-groups/{agentGroup.Id}", MapAgentGroup(created));
        });

        // PUT — update a group; omitted fields keep their current values.
        group.MapPut("/{id:guid}", async (
            Guid id,
            AgentGroupBody body,
            IAgentGroupRepository repo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            // Existence is checked before the body is validated, so an unknown id gives 404 even
            // when Name is blank.
            var agentGroup = await repo.GetByIdAsync(id, ct);
            if (agentGroup is null)
                return Results.NotFound();

            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Problem("Name is required.", statusCode: 400);

            // Name, Description and the two template ids are always overwritten, so omitting
            // Description or a template id in the body sets it to null. The remaining fields use
            // ?? and keep their stored value when omitted.
            agentGroup.Name                         = body.Name.Trim();
            agentGroup.Description                  = body.Description?.Trim();
            agentGroup.MachineTemplateId            = body.MachineTemplateId;
            agentGroup.UserTemplateId               = body.UserTemplateId;
            agentGroup.Priority                     = body.Priority ?? agentGroup.Priority;
            agentGroup.EnrollmentEnabled            = body.EnrollmentEnabled ?? agentGroup.EnrollmentEnabled;
            agentGroup.EnableWinRmHttps             = body.EnableWinRmHttps ?? agentGroup.EnableWinRmHttps;
            agentGroup.MacProfileEnabled            = body.MacProfileEnabled ?? agentGroup.MacProfileEnabled;
            // Trim turns an empty string into an empty string, not null, so sending "" clears the
            // SSID, whereas omitting it keeps the old one.
            agentGroup.MacProfileSsid               = body.MacProfileSsid?.Trim() ?? agentGroup.MacProfileSsid;
            // Blank makes an empty or whitespace value count as omitted here, so encryption type
            // and auth mode can be changed but never cleared through this endpoint.
            agentGroup.MacProfileEncryptionType     = Blank(body.MacProfileEncryptionType) ?? agentGroup.MacProfileEncryptionType;
            agentGroup.MacProfileTrustedServerNames = body.MacProfileTrustedServerNames?.Trim() ?? agentGroup.MacProfileTrustedServerNames;
            agentGroup.MacProfileAutoJoin           = body.MacProfileAutoJoin ?? agentGroup.MacProfileAutoJoin;
            agentGroup.MacProfileHiddenNetwork      = body.MacProfileHiddenNetwork ?? agentGroup.MacProfileHiddenNetwork;
            // For the extra CA fields, null means keep the current value, while an empty or
            // whitespace string passes the null check and Blank stores null, clearing the list.
            if (body.MacProfileExtraCaIds is not null)
                agentGroup.MacProfileExtraCaIds = Blank(body.MacProfileExtraCaIds);
            if (body.MacProfileExtraCaPems is not null)
                agentGroup.MacProfileExtraCaPems = Blank(body.MacProfileExtraCaPems);
            agentGroup.MacProfileAuthMode                = Blank(body.MacProfileAuthMode) ?? agentGroup.MacProfileAuthMode;
            agentGroup.MacProfileDisableMacRandomization = body.MacProfileDisableMacRandomization ?? agentGroup.MacProfileDisableMacRandomization;

            // The SSID rule is checked on the merged result, after body values and stored values
            // are combined, and before anything is persisted; enabling the profile on a group with
            // no SSID, or clearing the SSID on an enabled group, is rejected with 400.
            if (agentGroup.MacProfileEnabled && string.IsNullOrWhiteSpace(agentGroup.MacProfileSsid))
                return Results.Problem("A Wi-Fi network name is required when the macOS configuration profile is enabled.", statusCode: 400);

            await repo.UpdateAsync(agentGroup, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "AgentGroup.Updated",
                ActorIdentity = actor,
                ResourceId   = agentGroup.Id,
                ResourceType = "AgentGroup",
                Description  = $"Agent group '{agentGroup.Name}' updated.",
            }, ct);

            // The group is read again with its rules so the response matches the GET shape.
            return Results.Ok(MapAgentGroup(await repo.GetByIdWithRulesAsync(id, ct)));
        });

        // POST — read the issuing CA chain presented by a server.
        group.MapPost("/fetch-server-chain", async (
            FetchServerChainBody body,
            ServerCertificateChainFetcher fetcher,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.Host))
                return Results.Problem("A server name or address is required.", statusCode: 400);

            // When Port is omitted 636 is used; any value outside the TCP range 1–65535 is
            // rejected before a connection is attempted.
            var port = body.Port ?? 636;
            if (port < 1 || port > 65535)
                return Results.Problem("Port must be between 1 and 65535.", statusCode: 400);

            try
            {
                // The host is trimmed before use and the fetch is given a fixed 10-second timeout
                // alongside the request's cancellation token.
                var result = await fetcher.FetchAsync(body.Host.Trim(), port, TimeSpan.FromSeconds(10), ct);
                // A server that answers but yields no issuers gets 422 rather than 400, separating
                // "reachable but no chain" from a connection or parsing failure.
                if (result.Issuers.Count == 0)
                {
                    return Results.Problem(
                        $"{body.Host.Trim()}:{port} answered, but sent no issuing CA certificates and " +
                        "none could be resolved locally. Servers often omit their root — paste the CA certificate instead, or try a port where the full chain is sent.",
                        statusCode: 422);
                }
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception from the fetch becomes 400 with its message, including a
                // cancellation raised through ct, because the catch is not filtered by type.
                return Results.Problem($"Could not read a certificate from {body.Host.Trim()}:{port}: {ex.Message}", statusCode: 400);
            }
        });

        // GET — download the group's macOS configuration profile.
        group.MapGet("/{id:guid}/mac-profile", async (
            Guid id,
            IAgentGroupRepository repo,
            ILicenseService license,
            AgentGroupProfileService profiles,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var agentGroup = await repo.GetByIdAsync(id, ct);
            if (agentGroup is null)
                return Results.NotFound();

            AgentGroupProfile profile;
            try
            {
                // The licensee name from the license constraints is passed into the profile build;
                // a NotAvailableException is turned into 400 with its message, and no audit entry
                // is written in that case.
                profile = await profiles.BuildAsync(agentGroup, license.GetConstraints().LicensedTo, ct);
            }
            catch (AgentGroupProfileService.NotAvailableException ex)
            {
                return Results.Problem(ex.Message, statusCode: 400);
            }

            // The download is audited only after the profile has been built, recording the SSID
            // and the number of certificates embedded.
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "AgentGroup.MacProfileDownloaded",
                ActorIdentity = http.User.Identity?.Name ?? "admin",
                ResourceId   = agentGroup.Id,
                ResourceType = "AgentGroup",
                Description  = $"macOS configuration profile for '{agentGroup.Name}' downloaded " +
                               $"(SSID '{agentGroup.MacProfileSsid}', {profile.CertificateCount} certificate(s)).",
            }, ct);

            // The profile XML is encoded as UTF-8 and served with the Apple configuration-profile
            // MIME type under the file name chosen by the profile service.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(profile.Xml), "application/x-apple-aspen-config", profile.FileName);
        });

        // DELETE — remove a group; its agents fall back to automatic assignment.
        group.MapDelete("/{id:guid}", async (
            Guid id,
            IAgentGroupRepository repo,
            IDeviceRepository deviceRepo,
            IAuditRepository audit,
            HttpContext http,
            CancellationToken ct) =>
        {
            var agentGroup = await repo.GetByIdAsync(id, ct);
            if (agentGroup is null)
                return Results.NotFound();

            // Every device is loaded and filtered in memory by GroupId; each matching device is
            // written back with its own UpdateAsync call before the group is deleted.
            var devices = await deviceRepo.GetAllAsync(ct);
            foreach (var device in devices.Where(d => d.GroupId == id))
            {
                // Only the assignment mode is changed here; GroupId on these devices is left as
                // stored.
                device.GroupAssignmentMode = GroupAssignmentMode.Auto;
                await deviceRepo.UpdateAsync(device, ct);
            }

            // The group is deleted after its devices are updated, and the audit entry is written
            // last using the in-memory name.
            await repo.DeleteAsync(agentGroup, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "AgentGroup.Deleted",
                ActorIdentity = actor,
                ResourceId   = agentGroup.Id,
                ResourceType = "AgentGroup",
                Description  = $"Agent group '{agentGroup.Name}' deleted.",
            }, ct);

            // Returns 204 with no body once the group and audit entry are written.
            return Results.NoContent();
        });
    }
}
