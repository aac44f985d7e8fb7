/*
 * POSTs a notification's JSON payload to a webhook URL. The event type and delivery id travel as
 * headers, so a receiver can route and de-duplicate without parsing the body. When the
 * destination has a secret, X-TeldaBex-Signature carries "sha256=" plus the lower-case hex
 * HMAC-SHA256 of "{timestamp}.{body}" under that secret, and X-TeldaBex-Timestamp the Unix time
 * that was signed, so a receiver can check both origin and freshness. Any 2xx answer is success.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syvanex.TeldaBex.Core.Services.Notifications;

public sealed class HttpWebhookSender : IWebhookSender
{
    internal const string EventHeader = "X-TeldaBex-Event";
    internal const string DeliveryHeader = "X-TeldaBex-Delivery";
    internal const string TimestampHeader = "X-TeldaBex-Timestamp";
    internal const string SignatureHeader = "X-TeldaBex-Signature";

    private readonly HttpClient _http;

    public HttpWebhookSender(HttpClient http)
    {
        _http = http;
    }

    public async Task<NotificationSendResult> SendAsync(string url, string? secret, string payloadJson, string eventType, Guid deliveryId, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payloadJson, Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation(EventHeader, eventType);
            request.Headers.TryAddWithoutValidation(DeliveryHeader, deliveryId.ToString());

            if (!string.IsNullOrEmpty(secret))
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
                request.Headers.TryAddWithoutValidation(TimestampHeader, timestamp);
                request.Headers.TryAddWithoutValidation(SignatureHeader, "sha256=" + Sign(secret, timestamp, payloadJson));
            }

            using var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
                return NotificationSendResult.Ok();

            var body = await response.Content.ReadAsStringAsync(ct);
            if (body.Length > 500) body = body[..500];
            return NotificationSendResult.Failed($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}".TrimEnd(' ', ':'));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            // TaskCanceledException without our token cancelled is the client's timeout.
            return NotificationSendResult.Failed(ex.Message);
        }
    }

    internal static string Sign(string secret, string timestamp, string payloadJson) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(timestamp + "." + payloadJson)))
            .ToLowerInvariant();
}
