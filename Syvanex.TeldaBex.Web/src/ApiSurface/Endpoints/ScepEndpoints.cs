using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Syvanex.TeldaBex.Web.ApiSurface.Middleware;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Scep;

namespace Syvanex.TeldaBex.Web.ApiSurface.Endpoints;

/// <summary>
/// SCEP (RFC 8894) HTTP endpoints. Per-endpoint routing under
/// <c>/scep/{slug}</c> — each enrollment endpoint row in the database
/// represents one independently-administered certificate gateway.
///
/// All endpoints here are intentionally anonymous (no bearer/cookie auth):
/// SCEP clients (Windows autoenroll, BYOD MDMs, network gear) call them
/// with whatever credentials their platform has. Authentication is enforced
/// INSIDE the service layer; the challenge URL alone takes HTTP Basic.
///   - GetCACert / GetCACaps are public per RFC 8894 §3 — anyone can ask
///     "what CA do you trust" and "what do you support."
///   - GetNextCACert (rollover hint) is likewise public.
/// </summary>
public static class ScepEndpoints
{
    /// <summary>Registers SCEP routes under the app root (no /api prefix —
    /// SCEP operation URLs are spec-fixed at <c>?operation=...</c> instead
    /// of a path segment).</summary>
    public static IEndpointRouteBuilder MapScepEndpoints(this IEndpointRouteBuilder app)
    {
        // SCEP operation endpoints carry the per-endpoint slug in the path.
        // Each delegates to IScepService for the actual crypto / DB work;
        // the handlers here only translate between HTTP and the service
        // layer's domain result types. Gated on the Scep license capability.
        var scepRequired = LicenseFeatureFilter.Require(c => c.ScepEnabled, "SCEP");

        app.MapGet("/scep/{slug}", GetAsync).WithName("ScepGet").WithTags("SCEP")
            .AllowAnonymous().AddEndpointFilter(scepRequired);
        app.MapPost("/scep/{slug}", PostAsync).WithName("ScepPost").WithTags("SCEP")
            .AllowAnonymous().RequireRateLimiting("scep").AddEndpointFilter(scepRequired);

        // Windows autoenroll's certmon desktop component appends the trailing
        // "pkiclient.exe" segment to the standard SCEP GET URL — both verbs.
        // Operation parameter comes from the same ?operation=GetCACaps query string
        // the un-suffixed endpoint uses, so the same handlers service both.
        app.MapGet("/scep/{slug}/pkiclient.exe", GetAsync)
            .WithName("ScepGetPkiclient").WithTags("SCEP")
            .AllowAnonymous().AddEndpointFilter(scepRequired);
        app.MapPost("/scep/{slug}/pkiclient.exe", PostAsync)
            .WithName("ScepPostPkiclient").WithTags("SCEP")
            .AllowAnonymous().RequireRateLimiting("scep").AddEndpointFilter(scepRequired);

        // Dynamic-challenge mint endpoint family. Three URL aliases for the
        // same operation: the bare /challenge URL, plus the /mscep_admin URLs
        // that real NDES exposes, so legacy clients written for NDES work with
        // no path changes.
        //
        // All three serve the challenge either as a JSON object or as the .htm
        // page real NDES returns (UTF-16 LE inside a text/html envelope). The
        // endpoint's setting picks the default; ?format=json / ?format=ndes
        // override it per request.
        //
        // Only HTTP Basic is accepted. The NTLM inspector in ChallengeAsync is
        // diagnostic-only — NTLM is refused outright.
        foreach ((string path, string name) in new[]
        {
            ("/scep/{slug}/challenge",          "ScepChallenge"),
            ("/scep/{slug}/mscep_admin",        "ScepChallengeNdes"),
            ("/scep/{slug}/mscep_admin/mscep.dll", "ScepChallengeNdesDll"),
        })
        {
            app.MapGet(path, ChallengeAsync)
               .WithName(name).WithTags("SCEP")
               .AllowAnonymous().RequireRateLimiting("scep")
               .AddEndpointFilter(scepRequired);
        }

        return app;
    }

    /// <summary>
    /// Mints a single-use SCEP challenge for the endpoint. Authentication is
    /// HTTP Basic ONLY, deliberately: if an unauthenticated request were
    /// allowed to ask for a challenge, anyone who can reach the URL could
    /// mint one and enrol their own device, which defeats the whole point
    /// of the endpoint.
    ///
    /// The response is either the JSON envelope or the exact NDES .htm page,
    /// see <see cref="RenderChallenge"/>.
    /// </summary>
    private static async Task<IResult> ChallengeAsync(
        string slug,
        IScepService scep,
        HttpContext http,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // Best-effort auth-scheme observability BEFORE any service call. Real
        // NDES is Windows Integrated Auth (expects Negotiate/NTLM), and BYOD
        // MDMs targeting that API will speak something other than Basic. Log
        // the scheme + parsed NTLM marker so the operator can tell "client
        // isn't sending Basic" apart from "client's Basic creds are wrong."
        ILogger log = loggerFactory.CreateLogger("Syvanex.TeldaBex.Scep.Challenge");
        string? clientIp = http.Connection.RemoteIpAddress?.ToString();
        string? deviceHint = http.Request.Headers["X-Device-Hint"].FirstOrDefault();
        (string? user, string? pass, string? authScheme) = ReadBasicCredentials(http);
        string? ua = http.Request.Headers.UserAgent.FirstOrDefault();

        if (authScheme is null)
        {
            log.LogWarning(
                "SCEP challenge '{Slug}': client at {Ip} sent NO Authorization header (User-Agent: {Ua}). " +
                "This is not a wrong password — the client never attempted to authenticate. Either it " +
                "was not given a challenge username/password, or it does not support HTTP Basic and " +
                "ignored our WWW-Authenticate challenge (clients written for real NDES may expect " +
                "Negotiate/NTLM, which is not supported here).",
                slug, clientIp ?? "unknown", string.IsNullOrEmpty(ua) ? "(none)" : ua);
        }
        else if (!authScheme.Equals("Basic", StringComparison.OrdinalIgnoreCase))
        {
            // This is the resolved SCHEME NAME only (eg "Negotiate"), never the
            // token — ReadBasicCredentials returned (null, null, scheme) for any
            // non-Basic header, so there are no credentials here. The blob after
            // the scheme is only parsed for the NTLM marker; nothing is logged
            // beyond that marker.
            string? auth = http.Request.Headers.Authorization.FirstOrDefault();
            string? negotiateBlob = auth is not null && auth.IndexOf(' ') > 0
                ? auth[(auth.IndexOf(' ') + 1)..]
                : null;
            NtlmMessageInspector.NtlmInfo? ntlm = NtlmMessageInspector.TryParse(negotiateBlob);
            log.LogWarning(
                "SCEP challenge '{Slug}': client at {Ip} authenticated with '{Scheme}' (User-Agent: {Ua}){Detail}. " +
                "Only HTTP Basic is implemented on the challenge URL. This is what an MDM written for " +
                "real ADCS/NDES does, because NDES runs under Windows Integrated Auth — supporting it " +
                "would mean implementing NTLM server-side here.",
                slug, clientIp ?? "unknown", authScheme, string.IsNullOrEmpty(ua) ? "(none)" : ua,
                ntlm is null ? "" : " — " + ntlm.Describe());
        }

        ScepMintChallengeResult result = await scep.MintDynamicChallengeAsync(
            slug, user, pass, deviceHint, clientIp, ct);

        switch (result.Outcome)
        {
            case ScepMintChallengeOutcome.Success:
                return RenderChallenge(result, http);
            case ScepMintChallengeOutcome.Unauthorized:
                // WWW-Authenticate challenge per RFC 7235; the realm is shown in
                // client-side credential prompts.
                http.Response.Headers.WWWAuthenticate = "Basic realm=\"TeldaBex SCEP\"";
                return Results.Unauthorized();
            case ScepMintChallengeOutcome.BackendDisabled:
            case ScepMintChallengeOutcome.NotConfigured:
                return Results.Problem(
                    detail: "The SCEP endpoint is not ready to issue challenges. Check its dynamic-challenge credential and that its certificate template is active.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            default:
                return Results.NotFound();
        }
    }

    /// <summary>
    /// Renders the challenge response in either the JSON envelope or the exact
    /// .htm response real NDES returns. The endpoint's NDES-format setting picks
    /// the default; <c>?format=json</c> or <c>?format=ndes</c> / <c>?format=html</c>
    /// override it. See <see cref="NdesChallengePage"/> for the page layout.
    /// </summary>
    private static IResult RenderChallenge(ScepMintChallengeResult result, HttpContext http)
    {
        bool wantsNdes = result.NdesFormat;
        if (http.Request.Query.TryGetValue("format", out Microsoft.Extensions.Primitives.StringValues fmt))
        {
            string? f = fmt.ToString();
            if (f.Equals("json", StringComparison.OrdinalIgnoreCase)) wantsNdes = false;
            else if (f.Equals("ndes", StringComparison.OrdinalIgnoreCase) ||
                     f.Equals("html", StringComparison.OrdinalIgnoreCase)) wantsNdes = true;
        }

        if (!wantsNdes)
        {
            return Results.Ok(new
            {
                challengePassword = result.Token,
                expiresAt = result.ExpiresAtUtc,
                expiryMinutes = result.ExpiryMinutes,
                caThumbprint = result.CaThumbprint
            });
        }

        // NDES-format response: UTF-16 LE bytes inside a text/html envelope.
        byte[] body = NdesChallengePage.RenderUtf16(
            result.Token, result.ExpiryMinutes, result.CaThumbprint);
        return Results.Bytes(body, contentType: "text/html; charset=utf-16");
    }

    /// <summary>
    /// Pulls the username/password out of an <c>Authorization: Basic &lt;b64&gt;</c>
    /// header. The base64 payload may be `username` alone (no colon) for MDMs
    /// that only configure one credential field; in that case the password is
    /// treated as empty. Returns null credentials for a missing or non-Basic
    /// header. The third tuple element carries the resolved auth scheme name
    /// (or null if no Authorization header at all) so the caller can observe
    /// what the device is trying.
    /// </summary>
    private static (string? user, string? pass, string? authScheme) ReadBasicCredentials(HttpContext http)
    {
        string? auth = http.Request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(auth)) return (null, null, null);
        int sp = auth.IndexOf(' ');
        if (sp <= 0) return (null, null, auth);
        string scheme = auth[..sp];
        if (!scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase))
            return (null, null, scheme);

        try
        {
            string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(auth[(sp + 1)..].Trim()));
            int colon = decoded.IndexOf(':');
            return colon < 0
                ? (decoded, string.Empty, scheme)
                : (decoded[..colon], decoded[(colon + 1)..], scheme);
        }
        catch (FormatException) { return (null, null, scheme); }
    }

    // ---- GET ?operation=GetCACaps  → plain-text capability list (RFC 8894 §3) ----
    // ---- GET ?operation=GetCACert  → DER certificate(s)        (RFC 8894 §3) ----
    // ---- GET ?operation=GetNextCACert → rollover hint          (RFC 8894 §3.7) ----
    private static async Task<IResult> GetAsync(string slug, string operation, IScepService scep, HttpContext http, CancellationToken ct)
    {
        string op = (operation ?? string.Empty).Trim();

        return op.ToUpperInvariant() switch
        {
            "GETCACAPS"     => await GetCaCapsAsync(slug, scep, ct),
            "GETCACERT"     => await GetCaCertAsync(slug, scep, http, ct),
            "GETNEXTCACERT" => await GetNextCaCertAsync(slug, scep, ct),
            _ => Results.BadRequest(new { error = $"Unknown SCEP operation: '{op}'" })
        };
    }

    private static async Task<IResult> GetCaCapsAsync(string slug, IScepService scep, CancellationToken ct)
    {
        string caps = await scep.GetCaCapsAsync(slug, ct);
        return Results.Content(caps, "text/plain");
    }

    private static async Task<IResult> GetCaCertAsync(string slug, IScepService scep, HttpContext http, CancellationToken ct)
    {
        // Optional device hint (X-Device-Hint header) and remote IP are passed
        // to the service; clients that don't supply a hint still work.
        string? deviceHint = http.Request.Headers["X-Device-Hint"].FirstOrDefault();
        string? clientIp = http.Connection.RemoteIpAddress?.ToString();

        ScepGetCaCertResult? result = await scep.GetCaCertAsync(slug, deviceHint, clientIp, ct);
        if (result is null)
        {
            return Results.NotFound(new { error = $"SCEP endpoint '{slug}' not found or CA not initialised." });
        }

        // When the service pre-minted a challenge, its token and id are returned
        // in private response headers. Clients that don't recognise the headers
        // ignore them.
        if (!string.IsNullOrEmpty(result.ChallengeToken))
        {
            http.Response.Headers["X-SCEP-Challenge"]    = result.ChallengeToken;
            http.Response.Headers["X-SCEP-Challenge-Id"] = result.ChallengeId.ToString();
        }
        return Results.File(result.CaCertDer,
            contentType: "application/x-x509-ca-ra-cert");
    }

    private static async Task<IResult> GetNextCaCertAsync(string slug, IScepService scep, CancellationToken ct)
    {
        byte[]? nextCa = await scep.GetNextCaCertAsync(slug, ct);
        if (nextCa is null)
        {
            return Results.NotFound(new { error = $"SCEP endpoint '{slug}' not found or CA not initialised." });
        }

        return Results.File(nextCa, contentType: "application/x-x509-next-ca-cert");
    }

    // ---- POST ?operation=PKIOperation  → CMS-signed PKIMessage envelope ----
    private static async Task<IResult> PostAsync(string slug, string operation, IScepService scep, HttpContext http, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        ILogger log = loggerFactory.CreateLogger("Syvanex.TeldaBex.Scep.Post");
        log.LogInformation("SCEP POST received: slug={Slug} op={Operation} ContentType={CT} ContentLength={CL} RemoteIP={IP}",
            slug, operation, http.Request.ContentType, http.Request.ContentLength, http.Connection.RemoteIpAddress);

        string op = (operation ?? string.Empty).Trim();
        if (!string.Equals(op, "PKIOperation", StringComparison.OrdinalIgnoreCase))
        {
            log.LogWarning("SCEP POST: unexpected operation '{Operation}' on slug '{Slug}'", operation, slug);
            return Results.BadRequest(new { error = $"Unknown SCEP POST operation: '{operation}'" });
        }

        byte[] pkcs7Der;
        using (var ms = new MemoryStream())
        {
            await http.Request.Body.CopyToAsync(ms, ct);
            pkcs7Der = ms.ToArray();
        }
        if (pkcs7Der.Length == 0)
        {
            return Results.BadRequest(new { error = "Empty request body." });
        }

        string? clientIp = http.Connection.RemoteIpAddress?.ToString();
        ScepEnrollResult result = await scep.ProcessEnrollAsync(slug, pkcs7Der, clientIp, ct);

        return result.Outcome switch
        {
            // Issued / Replayed: the body is the signed PKIMessage response envelope.
            ScepEnrollOutcome.Issued   => Results.File(result.SignedResponseDer, "application/x-pki-message"),
            ScepEnrollOutcome.Replayed => Results.File(result.SignedResponseDer, "application/x-pki-message"),

            // Protocol-level failures map to plain HTTP errors, not signed PKIMessages.
            ScepEnrollOutcome.ChallengeInvalid    => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status403Forbidden),
            ScepEnrollOutcome.ChallengeExpired    => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status403Forbidden),
            ScepEnrollOutcome.ChallengeReused     => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status403Forbidden),
            ScepEnrollOutcome.ChallengeMismatch   => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status403Forbidden),
            ScepEnrollOutcome.IdentityMismatch    => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status403Forbidden),
            ScepEnrollOutcome.RenewalUnknown      => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status403Forbidden),
            ScepEnrollOutcome.ValidityOutOfBounds => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status403Forbidden),
            ScepEnrollOutcome.EndpointNotFound    => Results.NotFound(new { error = result.ErrorDescription }),
            ScepEnrollOutcome.BackendNotConfigured => Results.Problem(detail: "CA not initialised.", statusCode: StatusCodes.Status503ServiceUnavailable),
            _ => Results.Problem(detail: result.ErrorDescription, statusCode: StatusCodes.Status500InternalServerError),
        };
    }
}
