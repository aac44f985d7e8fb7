/*
 * Declares the body for completing a pending signing request with the issued certificate, an
 * output format and a password.
 */
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// All three members are nullable, so a body of {} binds with every member null.
/// </summary>
internal sealed record CompleteCsrRequest(string? CertificatePem, string? OutputFormat, string? Password);
