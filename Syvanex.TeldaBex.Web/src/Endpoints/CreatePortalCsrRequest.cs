/*
 * Declares the body for generating a signing request, where every subject field and the SAN list
 * are nullable.
 */
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// KeySize is a non-nullable int, so a body that omits it binds with zero.
/// </summary>
internal sealed record CreatePortalCsrRequest(
    string? CommonName, string? Organization, string? OrganizationalUnit,
    string? Country, string? State, string? Locality, string? Email,
    string? Sans, int KeySize);
