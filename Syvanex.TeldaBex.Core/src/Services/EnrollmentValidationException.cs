/*
 * Defines the exception the enrollment service throws for unusable input instead of returning a
 * rejected outcome.
 */
namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Thrown by <see cref="EnrollmentService.SubmitAsync"/> when the submission
/// carries inputs that fail validation in a way that can't be expressed as a
/// rejected <see cref="Syvanex.TeldaBex.Core.Models.EnrollmentRequest"/> —
/// e.g. a malformed CSR PEM, an oversized CSR, or a missing required binding.
/// </summary>
public sealed class EnrollmentValidationException : Exception
{
    /// <summary>
    /// Only a message constructor exists, so no inner exception can be attached.
    /// </summary>
    public EnrollmentValidationException(string message) : base(message) { }
}
