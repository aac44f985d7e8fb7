namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>TOTP enrollment data: the Base32 secret and the otpauth URI
/// for QR-code display.</summary>
public sealed record MfaEnrollment(string Base32Secret, string OtpAuthUri);
