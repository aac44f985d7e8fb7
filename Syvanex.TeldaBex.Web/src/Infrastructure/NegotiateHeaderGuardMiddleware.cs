/*
 * Inspects every Authorization header value with NegotiateHeaderGuard.IsMalformedNegotiate and
 * must run before the Negotiate handler to have any effect. The first malformed value yields a
 * logged 400 problem response and ends the request; otherwise the request continues unchanged.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Rejects a malformed Negotiate header with a clean 400 before the Negotiate handler sees it.
/// </summary>
public sealed class NegotiateHeaderGuardMiddleware(RequestDelegate next,
    ILogger<NegotiateHeaderGuardMiddleware> logger)
{
    public async Task Invoke(HttpContext context)
    {
        // A client can send more than one Authorization header; every occurrence is checked.
        foreach (var header in context.Request.Headers.Authorization)
        {
            // Absent, blank, other-scheme and bare Negotiate values all pass here. Only a
            // Negotiate value with a non-base64 blob stops the loop.
            if (!NegotiateHeaderGuard.IsMalformedNegotiate(header))
            {
                continue;
            }

            // Logged at Warning so the rejected request leaves a trace.
            logger.LogWarning(
                "Rejected a malformed Authorization: Negotiate header from {RemoteIp} " +
                "(User-Agent: {UserAgent}) on {Path}. The blob is not valid base64; answering " +
                "400 rather than letting the Negotiate handler throw.",
                context.Connection.RemoteIpAddress?.ToString() ?? "(unknown)",
                context.Request.Headers.UserAgent.ToString(),
                context.Request.Path.Value);

            // Problem+json rather than plain text, so clients that decode errors as
            // ProblemDetails read the 400 as an error envelope.
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            context.Response.ContentType = "application/problem+json";
            await context.Response.WriteAsync(
                "{\"type\":\"https://problems.example/errors/malformed-authorization\"," +
                "\"title\":\"Malformed Authorization header\",\"status\":400," +
                "\"detail\":\"The Negotiate credentials are not valid base64.\"}");
            // Returning without calling next skips authentication and the endpoint. Later header
            // values are not examined once one has been rejected.
            return;
        }

        // Reached when no value is malformed, including when the request carries no Authorization
        // header at all.
        await next(context);
    }
}
