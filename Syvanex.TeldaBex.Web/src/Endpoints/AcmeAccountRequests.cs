/*
 * Declares the bodies for creating an account with an automated certificate authority and for
 * updating an existing one.
 */
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// CustomDirectoryUrl, EabKid and EabHmacKey are nullable, while Name, Email, Provider and
/// RegisterNow are not.
/// </summary>
internal sealed record CreateAcmeAccountRequest(
    string Name, string Email, string Provider,
    string? CustomDirectoryUrl, string? EabKid, string? EabHmacKey,
    bool RegisterNow);

/// <summary>
/// Only name and email appear here, so an update carries no provider, directory or key values.
/// </summary>
internal sealed record UpdateAcmeAccountRequest(string Name, string Email);
