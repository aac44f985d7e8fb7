/*
 * The settings request bodies that the built BFF handlers take (server PFX upload, CRL settings,
 * alert routing, mail settings and test mail). They were declared beside SettingsEndpoints.Map,
 * which is written against another generation's types and stays out of the build.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// PfxBase64 is decoded in the POST handler, where a malformed string becomes a 400 before the
/// service is called; Password is passed on unchanged.
/// </summary>
internal sealed record UploadPfxRequest(string PfxBase64, string Password);

/// <summary>
/// POST /crl checks these in order: both validity hours above zero, fraction strictly between 0 and
/// 1, and interval from 60 to 86400 seconds inclusive.
/// </summary>
internal sealed record UpdateCrlSettingsRequest(
    int FullCrlValidityHours,
    int DeltaCrlValidityHours,
    double RegenAfterFraction,
    int CheckIntervalSeconds);

internal sealed record UpdateAlertRoutingRequest(List<AlertRoutingRow> Rows);

/// <summary>
/// SendEmail and SendWebhook are copied onto the matching row as given, including null.
/// </summary>
internal sealed record AlertRoutingRow(Guid Id, bool? SendEmail, bool? SendWebhook);

/// <summary>
/// Only the four secrets (SMTP password, Google client secret and refresh token, Microsoft client
/// secret) keep their stored value when null (an empty string is stored); every other field
/// overwrites, even with null.
/// </summary>
internal sealed record UpdateMailSettingsRequest(
    string Provider,
    string FromName,
    string FromAddress,
    List<string> ToAddresses,
    string SmtpHost, int SmtpPort, bool SmtpUseTls, string? SmtpUsername, string? SmtpPassword,
    string? GoogleClientId, string? GoogleClientSecret, string? GoogleRefreshToken,
    string? MicrosoftClientId, string? MicrosoftTenantId, string? MicrosoftClientSecret);

internal sealed record MailTestRequest(string ToAddress);
