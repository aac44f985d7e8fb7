/*
 * Defines the request body a device sends to renew its own client certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Identity;
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Carries only the signing request, as PEM text.
/// </summary>
internal sealed record MtlsRenewBody(string CsrPem);
