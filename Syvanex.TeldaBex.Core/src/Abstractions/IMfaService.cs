namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// TOTP (RFC 6238) + recovery-code MFA: a TOTP shared secret (base32) and a
/// list of BCrypt-hashed, randomly-generated recovery codes.
/// </summary>
public interface IMfaService
{
    /// <summary>New random secret, base32-encoded.</summary>
    MfaEnrollment BeginEnrollment(string username, string issuer);

    /// <summary>True when <paramref name="code"/> is a valid TOTP code for <paramref name="base32Secret"/>.</summary>
    bool VerifyCode(string base32Secret, string code);

    /// <summary>n random plaintext codes + the same n BCrypt-hashed.</summary>
    (IReadOnlyList<string> PlainCodes, IReadOnlyList<string> Hashes) GenerateRecoveryCodes(int n = 10);

    /// <summary>
    /// Matches <paramref name="code"/> against <paramref name="hashes"/>. On the first
    /// match, removes that hash from the set and writes the shrunken list to
    /// <paramref name="remaining"/>.
    /// </summary>
    bool TryConsumeRecoveryCode(IReadOnlyList<string> hashes, string code, out List<string> remaining);
}
