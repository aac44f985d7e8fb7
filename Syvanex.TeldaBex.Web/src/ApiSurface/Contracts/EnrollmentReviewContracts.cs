/*
 * Records that shape enrollment API payloads: pending-request listings, status replies and review
 * comments.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts
{
	public sealed record PendingEnrollmentResponse(
		Guid Id,
		Guid TemplateId,
		string TemplateName,
		Guid? DeviceId,
		string RequestedBy,
		string RequestorIpAddress,
		string Protocol,
		DateTime RequestedAt);

	/// <summary>
	/// PrivateKeyPem defaults to null, so callers may leave it out when no key is returned.
	/// </summary>
	public sealed record EnrollmentStatusResponse(
		Guid RequestId,
		string Status,
		Guid TemplateId,
		Guid? DeviceId,
		string RequestedBy,
		DateTime RequestedAt,
		DateTime? ReviewedAt,
		string? ReviewComment,
		IssuedCertificateBody Certificate,
		string? PrivateKeyPem = null);

	public sealed record ApproveEnrollmentRequest
	{
		public string? Comment { get; init; }
	}

	/// <summary>
	/// Unlike approval, rejection cannot omit Comment, because the required modifier makes every
	/// initializer set it.
	/// </summary>
	public sealed record RejectEnrollmentRequest
	{
		public required string Comment { get; init; }
	}
}
