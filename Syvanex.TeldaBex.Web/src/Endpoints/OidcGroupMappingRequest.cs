/*
 * Declares the request pair linking an identity-provider group name to a role.
 */
using Microsoft.AspNetCore.Authorization;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Endpoints;

public sealed record OidcGroupMappingRequest(string GroupName, string Role);
