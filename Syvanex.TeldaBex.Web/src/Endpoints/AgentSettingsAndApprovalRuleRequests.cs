/*
 * Declares two immutable request records for the admin interface: one carries the agent's polling
 * intervals, timeouts and machine and user certificate templates, the other describes an approval
 * rule matching requests by pattern, address range, template, protocol or issuing authority.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fido2NetLib;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using System.IO.Compression;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

#region Admin endpoint request models

/// <summary>
/// Only RejectedRetrySeconds has a default, 3600 seconds, because a positional record lets only
/// trailing parameters take one; intervals and key sizes are plain ints and cannot signal absence.
/// </summary>
internal sealed record UpdateAgentSettingsRequest
  (
    int HeartbeatIntervalSeconds,
    int EnrollmentPollIntervalSeconds,
    int RenewalCheckIntervalSeconds,
    int RequestTimeoutSeconds,
    string? MachineSubjectTemplate,
    List<string>? MachineSanTemplates,
    int MachineKeySize,
    Guid? MachineTemplateId,
    string? UserSubjectTemplate,
    List<string>? UserSanTemplates,
    int UserKeySize,
    Guid? UserTemplateId,
    int RejectedRetrySeconds = 3600
  );


/// <summary>
/// Name and Action are the only required strings; nullable IsEnabled and Priority keep "not given"
/// apart from false or zero, and Action is free text the type does not restrict.
/// </summary>
internal sealed record CreateApprovalRuleRequest
  (
    string Name,
    string? Description,
    bool? IsEnabled,
    int? Priority,
    string Action,
    string? FqdnPattern,
    string? SubjectPattern,
    Guid? TemplateId,
    string? AllowedProtocol,
    string? IpCidr,
    Guid? IssuingCaId
  );

#endregion
