/*
 * Posts SOAP requests unencrypted, leaving authentication entirely to the HTTP handler and the
 * given credentials. Each call sends the text as UTF-8 `application/soap+xml` and returns the
 * status code, the success flag, the body and the schemes the target offered. One handler and
 * client are shared by every call until disposal.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// The unencrypted (<c>WinRM/Config/Client/AllowUnencrypted=true</c>) SOAP transport:
/// a POST per request, authenticated by the handler with the given credentials.
/// </summary>
internal sealed class PlainWsmanPoster : IWsmanPoster
{
    private readonly SocketsHttpHandler _handler;
    private readonly HttpClient _client;

    public PlainWsmanPoster(NetworkCredential credential, bool ignoreCertErrors, TimeSpan timeout)
    {
        // PreAuthenticate is off, so credentials go out only after the target answers with a
        // challenge. Redirects are not followed, so a redirect comes back as its own status in the
        // reply.
        _handler = new SocketsHttpHandler
        {
            Credentials = credential,
            PreAuthenticate = false,
            AllowAutoRedirect = false,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = WinRmHelper.BuildSslValidator(ignoreCertErrors),
            },
        };
        _client = new HttpClient(_handler) { Timeout = timeout };
    }

    public async Task<WsmanReply> PostAsync(string url, string soap, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(soap, Encoding.UTF8, "application/soap+xml"),
        };
        using var response = await _client.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // The target's offered schemes travel with every reply, successful or not.
        return new WsmanReply((int)response.StatusCode, response.IsSuccessStatusCode, body, WwwAuthenticateOf(response));
    }

    /// <summary>What the target offered - shown in the stages so a key question
    /// ("did Basic stop being offered to us?") gets an answer instead of a guess.</summary>
    internal static string WwwAuthenticateOf(HttpResponseMessage response) =>
        response.Headers.TryGetValues("WWW-Authenticate", out var v) ? string.Join(", ", v) : "(none)";

    /// <summary>
    /// The client is disposed before the handler it was built on.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
        _handler.Dispose();
    }
}
