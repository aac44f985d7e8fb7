/*
 * Request body that gives, as a nullable Guid, the group to assign.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record AssignGroupBody(Guid? GroupId);
