/*
 * Requires a non-empty base address of at most 500 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record UpdateCaBaseUrlRequest([property: Required, StringLength(500)] string BaseUrl);
