/*
 * A user enrolment request: the CSR, the user's UPN, the template, the machine's device id when
 * known and an optional Kerberos (Negotiate) token proving the user to the server.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Http;

public sealed record UserEnrollmentSubmission(
    string CsrPem,
    string Upn,
    Guid TemplateId,
    Guid? DeviceId,
    string? AuthToken);
