namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for <c>POST /api/v1/me/certificates/csr</c>.
/// </summary>
/// <param name="CsrPem">PEM-encoded PKCS#10 request.</param>
/// <param name="Notes">Optional free-form notes attached to the request.</param>
internal sealed record MyCsrRequest(string CsrPem, string? Notes);
