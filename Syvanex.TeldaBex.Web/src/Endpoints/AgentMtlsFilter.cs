/*
 * Guards agent endpoints by running a fixed chain of checks on each request and returning a
 * problem result at the first one that fails: listener port, presence of a client certificate,
 * loading of the CA trust bundle, issuance by one of its CAs, validity window, then revocation.
 * Only a request that passes every check reaches the next delegate. Before that call, the caller's
 * CN, hex serial and a flag saying whether the matched CA is the current one are placed in
 * HttpContext.Items for handlers to read. The CA service supplies both the whole bundle and the
 * current CA, and comparing the two gives that flag.
 */
using System.Security.Cryptography.X509Certificates;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Org.BouncyCastle.Security;

using Syvanex.TeldaBex.Core.Services;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Enforces the presence of a valid client certificate on /api/agent/* endpoints.
/// Validates the cert against the entire Agent Identity CA trust bundle (current
/// generation + all archived generations). Records the caller's CN as "fqdn" so
/// each agent handler can verify the body/path matches.
/// <para>
/// Also enforces that mTLS agent routes are ONLY served on the dedicated auth
/// port (<c>AgentAuthPort</c>). A request that reaches a mapped agent endpoint on
/// any other listener — notably the management port, which never has a client-cert
/// policy — is rejected here and returns 421 with a diagnostic log. This turns what
/// used to be a silent "no client certificate presented" failure into an explicit,
/// actionable message naming the misrouted port.
/// </para>
/// </summary>
internal sealed class AgentMtlsFilter : IEndpointFilter {
    private readonly IAgentIdentityCaService              _agentCaSvc;
    private readonly ILogger<AgentMtlsFilter> _logger;
    /// <summary>
    /// The only local port on which agent requests are accepted; it comes from the constructor, not
    /// from configuration read here.
    /// </summary>
    private readonly int _authPort;

    public AgentMtlsFilter(IAgentIdentityCaService agentCaSvc,
                           ILogger<AgentMtlsFilter>       logger,
                           int                                                authPort) {
        _agentCaSvc = agentCaSvc;
        _logger = logger;
        _authPort = authPort;
    }

    /// <summary>
    /// The port check runs first, so a request on another listener never reaches the certificate
    /// checks. Each later step needs the parsed certificate or the matched CA from the steps before
    /// it.
    /// </summary>
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next) {
        HttpContext http = ctx.HttpContext;

        // Reject any agent request that did not arrive on the dedicated auth port.
        // This makes a misrouted (management-port) request fail fast with a clear,
        // actionable diagnostic instead of surfacing later as a generic
        // "no client certificate presented" 401.
        int localPort = http.Connection.LocalPort;
        if (localPort != _authPort) {
            _logger.LogWarning("Agent mTLS request rejected: {Method} {Path} from {RemoteIp} arrived on port {Port}, expected auth port {AuthPort}. " + "The client is misconfigured — point its authenticated traffic at the auth port (set Server:AgentAuthPort={AuthPort}).", http.Request.Method, http.Request.Path, http.Connection.RemoteIpAddress,
               localPort, _authPort, _authPort);
            // 421 is Misdirected Request, which tells the client that the server reached is not
            // the one meant for this route.
            return Results.Problem("mTLS agent routes are not available on this port.", statusCode: 421);
        }

        X509Certificate2? clientCert = http.Connection.ClientCertificate;
        if (clientCert == null) {
            _logger.LogWarning("Agent request rejected: no client certificate presented.");
            return Results.Problem("mTLS client certificate required.", statusCode: 401);
        }

        // Load the full trust bundle (current generation + archived generations).
        // Any leaf certificate issued during a previous generation remains valid
        // until it naturally expires — this is what allows agents to keep using
        // their existing certificates across a CA rotation.
        IReadOnlyList<Org.BouncyCastle.X509.X509Certificate> trustedCas;
        Org.BouncyCastle.X509.X509Certificate? currentCa;
        try {
            trustedCas = await _agentCaSvc.GetTrustedCaCertificatesAsync(http.RequestAborted);
            // The current CA may be null, in which case no certificate is marked as coming from
            // the issuing CA.
            currentCa = await _agentCaSvc.GetCaCertificateAsync(http.RequestAborted);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to load Agent Identity CA trust bundle for mTLS validation.");
            return Results.Problem("Agent Identity CA not available.", statusCode: 503);
        }

        // This is checked outside the try, so an empty bundle gets its own message, separate from
        // a load failure.
        if (trustedCas.Count == 0) {
            _logger.LogWarning("Agent Identity CA not yet provisioned; rejecting agent request.");
            return Results.Problem("Agent Identity CA not provisioned.", statusCode: 503);
        }

        // Parse to BouncyCastle for signature verification
        Org.BouncyCastle.X509.X509Certificate bcClientCert;
        try {
            bcClientCert = DotNetUtilities.FromX509Certificate(clientCert);
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Agent mTLS: failed to parse client certificate.");
            return Results.Problem("Invalid client certificate.", statusCode: 401);
        }

        // Find the issuer CA whose key verifies the client's signature.
        // Using IssuerDN equivalence names the signing CA; cryptographic
        // verification confirms the certificate is actually authentic.
        Org.BouncyCastle.X509.X509Certificate? matchedCa = null;
        foreach (Org.BouncyCastle.X509.X509Certificate ca in trustedCas) {
            // Several generations can share the same subject name, so a name match alone is not
            // enough and the loop keeps trying CAs until one's key verifies. Passing false makes
            // the name comparison ignore RDN order.
            if (bcClientCert.IssuerDN.Equivalent(ca.SubjectDN, false)) {
                try {
                    // Verify throws when the signature does not match, and the catch swallows
                    // that. On success the loop breaks, so the first verifying CA in bundle order
                    // becomes the match.
                    bcClientCert.Verify(ca.GetPublicKey());
                    matchedCa = ca;
                    break;
                } catch {
                    // signature verification failed — try the next generation CA
                }
            }
        }

        if (matchedCa == null) {
            _logger.LogWarning("Agent mTLS: client cert not issued by any trusted Agent Identity CA generation. Client issuer='{Issuer}'.", bcClientCert.IssuerDN);
            return Results.Problem("Client certificate was not issued by the Agent Identity CA.", statusCode: 401);
        }

        // Validity window
        DateTime now = DateTime.UtcNow;
        // Both bounds are inclusive: a certificate is accepted at exactly NotBefore or at exactly
        // NotAfter.
        if (now < bcClientCert.NotBefore.ToUniversalTime() || now > bcClientCert.NotAfter.ToUniversalTime()) {
            _logger.LogWarning("Agent mTLS: client cert outside validity window ({NotBefore}–{NotAfter}).", bcClientCert.NotBefore, bcClientCert.NotAfter);
            return Results.Problem("Client certificate is expired or not yet valid.", statusCode: 401);
        }

        // Serial on the revocation list? Reject regardless of issuer generation.
        string serialHex = bcClientCert.SerialNumber.ToString(16).ToUpperInvariant();
        // The lookup key is uppercase hex with no leading zeros; for example serial 255 becomes
        // "ff" from ToString(16), then "FF".
        if (_agentCaSvc.IsRevoked(serialHex)) {
            _logger.LogWarning("Agent mTLS: client cert serial {Serial} is revoked or suspended; rejecting.", serialHex);
            return Results.Problem("Client certificate has been revoked.", statusCode: 401);
        }

        // Record whether this cert came from the CURRENT intermediate (issued directly by it)
        // or from an archived one. Handlers that sign new certs (enroll, renew) can then
        // refuse archived certs and force the caller to authenticate with a cert from the
        // current intermediate — which is what prevents stale archived identities from
        // being silently refreshed against the current CA.
        bool certFromIssuingCa = currentCa != null && matchedCa.Equals(currentCa);
        // This is false both when the current CA is null and when the match was an archived
        // generation.
        http.Items["Agent.CertFromIssuingCa"] = certFromIssuingCa;

        // Caller FQDN from cert CN
        string fqdn = bcClientCert.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN)
                         ?.OfType<string>().FirstOrDefault() ?? "unknown";
        // If the subject has no CN this stores "unknown"; if it has several, the first string
        // value is used.
        http.Items["Agent.CallerFqdn"]     = fqdn;
        // This is the same hex string that was checked against the revocation list above.
        http.Items["Agent.CallerCertSerial"] = serialHex;

        // Reached only when every check has passed; the handler's result is returned unchanged.
        return await next(ctx);
    }
}
