/*
 * Declares the inputs for bundling a certificate, its key and an optional chain into a
 * password-protected archive.
 */
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record BuildPfxRequest(string CertPem, string KeyPem, string? ChainPem, string Password);
