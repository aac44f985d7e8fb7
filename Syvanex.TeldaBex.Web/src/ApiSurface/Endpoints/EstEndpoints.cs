/*
 * Serves EST certificate enrolment over HTTP with three routes under /.well-known/est/{slug}: one
 * downloads CA certificates and two enrol a CSR. All three routes pass through the same licence
 * feature filter. The two enrolment handlers share one flow: they resolve a caller identity from
 * an API key sent in X-Api-Key or as the Basic password, then read the CSR body and normalise it
 * to PEM. They then hand it, with the identity and remote address, to IEstService and translate
 * the returned outcome into an HTTP result. Pkcs7Result writes successful bodies as base64 text,
 * and pending outcomes become 202 with Retry-After.
 */
using System.Text;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services.Est;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;

namespace Syvanex.TeldaBex.Web.ApiSurface.Endpoints;

public static class EstEndpoints
{
    public static IEndpointRouteBuilder MapEstEndpoints(this IEndpointRouteBuilder app)
    {
        // One filter, built from the licence's EstEnabled flag, is shared by all three routes.
        // AllowAnonymous skips framework authentication, so the handlers check API keys
        // themselves.
        var licenceFilter = Middleware.LicenseFeatureFilter.Require(c => c.EstEnabled, "EST");

        // GET /.well-known/est/{slug}/cacerts
        app.MapGet("/.well-known/est/{slug}/cacerts", CaCertsAsync)
            .WithName("EstCaCerts")
            .WithTags("EST")
            .AllowAnonymous()
            .AddEndpointFilter(licenceFilter);

        // POST /.well-known/est/{slug}/simpleenroll
        app.MapPost("/.well-known/est/{slug}/simpleenroll", SimpleEnrollAsync)
            .WithName("EstSimpleEnroll")
            .WithTags("EST")
            .AllowAnonymous()
            .AddEndpointFilter(licenceFilter);

        // POST /.well-known/est/{slug}/simplereenroll
        // An existing client certificate may be passed in X-Client-Certificate.
        app.MapPost("/.well-known/est/{slug}/simplereenroll", SimpleReEnrollAsync)
            .WithName("EstSimpleReEnroll")
            .WithTags("EST")
            .AllowAnonymous()
            .AddEndpointFilter(licenceFilter);

        return app;
    }

    // ── GET cacerts ─────────────────────────────────────────────────────────

    private static async Task<IResult> CaCertsAsync(
        string slug,
        IEstService est,
        CancellationToken ct)
    {
        var result = await est.GetCaCertsAsync(slug, ct);
        // A null result covers both an unknown slug and a CA that is not ready, so both surface as
        // the same 404.
        if (result is null)
            return Results.NotFound(new { message = $"EST endpoint '{slug}' not found or CA not initialised." });

        return new Pkcs7Result(result.Pkcs7Der);
    }

    // ── POST simpleenroll ───────────────────────────────────────────────────

    private static async Task<IResult> SimpleEnrollAsync(
        string slug,
        IApiKeyRepository apiKeys,
        IEstService est,
        HttpContext http,
        CancellationToken ct)
    {
        // Resolve authenticated client identity from API key auth
        var (identity, failReason) = await ResolveEstIdentityAsync(http, apiKeys, ct);
        // failReason is not put into the response, so every kind of credential failure gives the
        // same 401.
        if (identity is null)
        {
            // The Basic challenge tells clients to retry with Basic credentials, whose password is
            // read as the API key.
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"Syvanex TeldaBex EST\", charset=\"UTF-8\"";
            return Results.Unauthorized();
        }

        // Authentication runs before the body is read, so an unauthenticated request with no CSR
        // still gets 401 rather than 400.
        var csrPem = await ReadCsrBodyAsync(http, ct);
        if (csrPem is null)
            return Results.BadRequest(new { message = "Request body must contain a PKCS#10 CSR." });

        // This is null when the connection exposes no remote address, and it is passed on as null.
        var remoteIp = http.Connection.RemoteIpAddress?.ToString();

        var result = await est.SimpleEnrollAsync(slug, csrPem, identity, remoteIp, ct);

        return MapEstResult(result, http);
    }

    // ── POST simplereenroll ─────────────────────────────────────────────────

    private static async Task<IResult> SimpleReEnrollAsync(
        string slug,
        IApiKeyRepository apiKeys,
        IEstService est,
        HttpContext http,
        CancellationToken ct)
    {
        var (clientIdentity, _) = await ResolveEstIdentityAsync(http, apiKeys, ct);
        if (clientIdentity is null)
        {
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"Syvanex TeldaBex EST\", charset=\"UTF-8\"";
            return Results.Unauthorized();
        }

        // Client certificate presented via X-Client-Certificate
        var clientCertHeader = http.Request.Headers["X-Client-Certificate"].FirstOrDefault();
        // The header is optional; when it is absent or blank, the service receives null as the
        // existing certificate.
        string? existingCertPem = null;
        if (!string.IsNullOrWhiteSpace(clientCertHeader))
            existingCertPem = NormaliseCertificate(clientCertHeader);

        // The CSR handling and the 400 for an empty body match simpleenroll.
        var csrPem = await ReadCsrBodyAsync(http, ct);
        if (csrPem is null)
            return Results.BadRequest(new { message = "Request body must contain a PKCS#10 CSR." });

        var remoteIp = http.Connection.RemoteIpAddress?.ToString();

        var result = await est.SimpleReEnrollAsync(slug, csrPem, existingCertPem, clientIdentity, remoteIp, ct);

        return MapEstResult(result, http);
    }

    // ── Identity resolution (API key -> Basic or X-Api-Key) ───────────────

    private static async Task<(string? identity, string? failReason)> ResolveEstIdentityAsync(
        HttpContext http,
        IApiKeyRepository apiKeys,
        CancellationToken ct)
    {
        // Check X-Api-Key header first
        var xApiKey = http.Request.Headers["X-Api-Key"].FirstOrDefault();
        // X-Api-Key takes precedence. If it is present but invalid, the method fails here without
        // trying the Authorization header.
        if (!string.IsNullOrWhiteSpace(xApiKey))
        {
            // Keys are looked up by the hash from ApiKeyAuthenticationHandler.HashKey, so the
            // lookup never uses the plaintext key.
            var hash = ApiKeyAuthenticationHandler.HashKey(xApiKey);
            var key = await apiKeys.GetByHashAsync(hash, ct);
            if (IsValidEnrollKey(key))
                return ($"est:apikey:{key!.Name}", null);
            return (null, "Invalid API key");
        }

        // Then Basic auth — the API key is passed as the Basic password.
        // The username is ignored.
        var auth = http.Request.Headers["Authorization"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(auth) && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // For example, base64 of "device1:abc123" decodes so that the first colon is at
                // index 7, giving the password "abc123". Everything after the first colon counts,
                // so colons inside the password survive. A decoded value with no colon falls
                // through to failure.
                var encoded = auth["Basic ".Length..].Trim();
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                var colon = decoded.IndexOf(':');
                if (colon >= 0)
                {
                    var password = decoded[(colon + 1)..];
                    var hash = ApiKeyAuthenticationHandler.HashKey(password);
                    var key = await apiKeys.GetByHashAsync(hash, ct);
                    if (IsValidEnrollKey(key))
                        return ($"est:apikey:{key!.Name}", null);
                }
            }
            catch (FormatException) { }
            return (null, "Invalid Basic credentials");
        }

        // This is reached when neither header is present or when Authorization uses a scheme other
        // than Basic.
        return (null, "No credentials provided");
    }

    /// <summary>
    /// The scope check relies on enum ordering: any scope numerically at or above Enroll qualifies.
    /// Usability is judged against the current UTC time.
    /// </summary>
    private static bool IsValidEnrollKey(Core.Models.ApiKey? key) =>
        key is not null && key.IsUsable(DateTime.UtcNow) && key.Scope >= Core.Models.ApiKeyScope.Enroll;

    // ── CSR body reader ─────────────────────────────────────────────────────

    private static async Task<string?> ReadCsrBodyAsync(HttpContext http, CancellationToken ct)
    {
        // The whole body is buffered in memory, and an empty body yields null, which the callers
        // turn into 400.
        using var ms = new MemoryStream();
        await http.Request.Body.CopyToAsync(ms, ct);
        if (ms.Length == 0) return null;

        var raw = ms.ToArray();

        // Already PEM
        if (raw.Length > 10 && raw[0] == '-')
            return Encoding.ASCII.GetString(raw).Trim();

        // RFC 7030: Base64-encoded DER, possibly with line breaks
        var base64 = Encoding.ASCII.GetString(raw).Trim();
        try
        {
            var der = Convert.FromBase64String(base64);
            var sb = new StringBuilder();
            sb.AppendLine("-----BEGIN CERTIFICATE REQUEST-----");
            sb.AppendLine(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks));
            sb.AppendLine("-----END CERTIFICATE REQUEST-----");
            return sb.ToString();
        }
        catch (FormatException)
        {
            // Raw DER - wrap as PEM
            var sb = new StringBuilder();
            sb.AppendLine("-----BEGIN CERTIFICATE REQUEST-----");
            sb.AppendLine(Convert.ToBase64String(raw, Base64FormattingOptions.InsertLineBreaks));
            sb.AppendLine("-----END CERTIFICATE REQUEST-----");
            return sb.ToString();
        }
    }

    /// <summary>
    /// This never returns null: each path returns either the trimmed input or a newly built PEM
    /// string.
    /// </summary>
    private static string? NormaliseCertificate(string input)
    {
        // If already PEM, ensure it's clean
        var trimmed = input.Trim();
        // Any text beginning with "-----BEGIN" passes through whatever its label, after trimming
        // only.
        if (trimmed.StartsWith("-----BEGIN", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        // Try base64-decode and wrap
        try
        {
            var der = Convert.FromBase64String(trimmed);
            var sb = new StringBuilder();
            sb.AppendLine("-----BEGIN CERTIFICATE-----");
            sb.AppendLine(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks));
            sb.AppendLine("-----END CERTIFICATE-----");
            return sb.ToString();
        }
        catch (FormatException)
        {
            // Input that is neither PEM nor base64 is handed on unchanged for the service to
            // accept or reject.
            return trimmed; // Return as-is
        }
    }

    // ── EST result -> HTTP result mapping ──────────────────────────────────

    private static IResult MapEstResult(EstEnrollResult result, HttpContext http) => result.Outcome switch
    {
        EstEnrollOutcome.Success =>
            new Pkcs7Result(result.Pkcs7Der!),

        EstEnrollOutcome.Pending =>
            new PendingResult(),

        EstEnrollOutcome.Rejected =>
            Results.Problem(result.ErrorDescription, statusCode: 403),

        EstEnrollOutcome.EndpointNotFound =>
            Results.NotFound(new { message = result.ErrorDescription }),

        EstEnrollOutcome.CaNotInitialised =>
            Results.Problem("CA not initialised.", statusCode: 503),

        EstEnrollOutcome.AuthorisationFailed =>
            Results.Problem(result.ErrorDescription, statusCode: 403),

        EstEnrollOutcome.BadRequest =>
            Results.Problem(result.ErrorDescription, statusCode: 400),

        EstEnrollOutcome.EnrollCapExceeded =>
            Results.Problem(result.ErrorDescription, statusCode: 403),

        _ =>
            Results.Problem(result.ErrorDescription, statusCode: 500)
    };
}

/// <summary>Returns a PKCS#7 certs-only response with base64 Content-Transfer-Encoding.</summary>
internal sealed class Pkcs7Result(byte[] der) : IResult
{
    /// <summary>
    /// The body is the base64 text, not raw DER, so ContentLength counts the encoded bytes
    /// including CRLFs. For example, 300 DER bytes give 400 characters split at 76, which adds 5
    /// CRLF pairs for 410 bytes.
    /// </summary>
    public async Task ExecuteAsync(HttpContext httpContext)
    {
        var b64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks));
        httpContext.Response.StatusCode = 200;
        httpContext.Response.ContentType = "application/pkcs7-mime; smime-type=certs-only";
        httpContext.Response.Headers["Content-Transfer-Encoding"] = "base64";
        httpContext.Response.ContentLength = b64.Length;
        await httpContext.Response.Body.WriteAsync(b64);
    }
}

/// <summary>Returns 202 Accepted with Retry-After header (EST pending approval).</summary>
internal sealed class PendingResult : IResult
{
    /// <summary>
    /// Nothing is written to the body; the fixed 60-second Retry-After header is the only hint for
    /// when to poll again.
    /// </summary>
    public Task ExecuteAsync(HttpContext httpContext)
    {
        httpContext.Response.StatusCode = 202;
        httpContext.Response.Headers["Retry-After"] = "60";
        return Task.CompletedTask;
    }
}
