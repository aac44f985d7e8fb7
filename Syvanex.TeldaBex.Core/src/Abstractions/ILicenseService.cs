/*
 * Defines the license-service contract, with the call-home authorization record and the exceptions
 * for license, cap, CSR and CA failures. The authorization overload of ApplyCallHomeAsync calls
 * the verdict-only overload by default, and that overload does nothing unless an implementation
 * overrides it. LicenseTier reads the tier from a fresh GetConstraints call on each access.
 */
using System.ComponentModel.DataAnnotations;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Reads and validates the installed license key and exposes the
/// resulting constraints.
/// </summary>
public interface ILicenseService
{
    /// <summary>Returns the current parsed constraints.</summary>
    LicenseConstraints GetConstraints();

    /// <summary>The current constraints, for async callers.</summary>
    Task<LicenseConstraints> GetConstraintsAsync(CancellationToken ct = default)
        => Task.FromResult(GetConstraints());

    /// <summary>Validates the installed key and returns the current
    /// constraints.</summary>
    Task<LicenseConstraints> ValidateAsync(CancellationToken ct = default);

    /// <summary>
    /// Records a <see cref="CallHomeVerdict"/>. The default implementation
    /// does nothing.
    /// </summary>
    Task ApplyCallHomeAsync(CallHomeVerdict verdict, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Passes on only the verdict, so AuthoritativeExpiresAt, the caps and SiteId are dropped
    /// unless an implementation overrides this overload.
    /// </summary>
    Task ApplyCallHomeAsync(CallHomeAuthorization authorization,
                            CancellationToken ct = default)
        => ApplyCallHomeAsync(authorization.Verdict, ct);

    /// <summary>
    /// Verifies and installs a new license key.
    /// </summary>
    Task InstallKeyAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>
    /// Removes the installed license and returns the service to the
    /// Free tier.
    /// </summary>
    Task ResetToFreeAsync(CancellationToken ct = default);

    public string LicenseTier => GetConstraints().Tier;
}

public sealed record CallHomeAuthorization(
    CallHomeVerdict Verdict,
    DateTime? AuthoritativeExpiresAt = null,
    int? MaxCertificates = null,
    int? MaxDeploymentTargets = null,
    string? SiteId = null)
{
    /// <summary>
    /// A single shared instance that carries CallHomeVerdict.None with no expiry, no caps and no
    /// site id.
    /// </summary>
    public static readonly CallHomeAuthorization None = new(
        CallHomeVerdict.None,
        AuthoritativeExpiresAt: null);
}

public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
    public LicenseException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Thrown when a resource-creation operation would push the count
/// past the tier's cap.
/// </summary>
public sealed class LicenseCapExceededException : Exception
{
    public LicenseCapExceededException(string message) : base(message) { }
}

public sealed class CsrValidationException : Exception
{
    public IReadOnlyList<string> Errors { get; }
    /// <summary>
    /// Joins the errors with "; ", so ["a","b"] gives "CSR validation failed: a; b". An empty list
    /// leaves just the prefix. Errors keeps the same list that was passed in.
    /// </summary>
    public CsrValidationException(IReadOnlyList<string> errors)
        : base("CSR validation failed: " + string.Join("; ", errors)) => Errors = errors;
}

public sealed class CaOperationException : Exception
{
    public CaOperationException(string message) : base(message) { }
    public CaOperationException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// Set only through an object initializer where the exception is thrown. It stays false unless
    /// set, because neither constructor assigns it.
    /// </summary>
    public bool IsInvalidRequest { get; init; }
}
