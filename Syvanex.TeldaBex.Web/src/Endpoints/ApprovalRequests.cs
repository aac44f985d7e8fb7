/*
 * Approval and rejection request shapes, where every field is nullable.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record ApproveRequest(Guid? TemplateId, string? Comment, Guid? OverrideCaId);
internal sealed record RejectRequest(string? Reason, string? Comment);
