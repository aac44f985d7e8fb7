/*
 * Declares the body for self-service enrollment: a template id, a PEM signing request and optional
 * notes.
 */
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi;

namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record PortalEnrollRequest(Guid TemplateId, string CsrPem, string? Notes);
