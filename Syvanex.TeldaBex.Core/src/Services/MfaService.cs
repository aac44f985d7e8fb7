/*
 * Handles authenticator-app enrollment and code checks, plus single-use recovery codes. The
 * service keeps no state: callers store the Base32 secret and the list of recovery-code hashes,
 * then pass them back in. BeginEnrollment returns the secret with an otpauth URI for the app.
 * VerifyCode checks a six-digit code against that secret. GenerateRecoveryCodes returns the plain
 * codes, to show once, alongside their bcrypt hashes. TryConsumeRecoveryCode hands back the hash
 * list minus the matched entry, and the caller must save it.
 */
using System.Security.Cryptography;
using OtpNet;
using BCrypt.Net;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// TOTP + recovery-code MFA. <para>
/// TOTP parameters: HMAC-SHA1 / 6 digits / 30-second period / ±1 step window. SHA-1 is the
/// authenticator-app default and the mode every authenticator app supports; the secret (20 random
/// bytes) is the cryptographic protection.</para> <para>
/// Recovery codes: 10 per set by default, each 80 bits from a CSPRNG, formatted as two 8-character
/// groups of Base32. Stored as bcrypt hashes (work factor 6).</para>
/// </summary>
public sealed class MfaService : IMfaService
{
    public MfaEnrollment BeginEnrollment(string username, string issuer)
    {
        var secretBytes  = KeyGeneration.GenerateRandomKey(20);     // RFC 4226 recommended 160 bits
        var base32       = Base32Encoding.ToString(secretBytes);
        // The whole "issuer:username" label is escaped as one string, so the colon is written as
        // %3A along with any other reserved characters.
        var label        = Uri.EscapeDataString(issuer + ":" + username);
        var issuerParam  = Uri.EscapeDataString(issuer);
        var uri = $"otpauth://totp/{label}?secret={base32}&issuer={issuerParam}" +
                  "&digits=6&period=30";
        return new MfaEnrollment(base32, uri);
    }

    public bool VerifyCode(string base32Secret, string code)
    {
        // The length check runs on the trimmed code. An inner space, as in "123 456", gives 7
        // characters and is rejected before any TOTP work.
        if (string.IsNullOrWhiteSpace(code) || code.Trim().Length != 6) return false;
        try
        {
            var totp = new Totp(Base32Encoding.ToBytes(base32Secret), step: 30, totpSize: 6);
            // A window of one step each way accepts the codes for the previous, current and next
            // 30-second periods, so clocks up to about 30 seconds apart still match.
            return totp.VerifyTotp(code.Trim(), out _, new VerificationWindow(previous: 1, future: 1));
        }
        catch
        {
            // Malformed stored secret etc. → fail closed (MFA reads as not set up / not verified).
            return false;
        }
    }

    public (IReadOnlyList<string> PlainCodes, IReadOnlyList<string> Hashes) GenerateRecoveryCodes(int n = 10)
    {
        var plain  = new List<string>(n);
        var hashes = new List<string>(n);
        for (var i = 0; i < n; i++)
        {
            // 16 chars of Base32 → 80 bits, displayed as XXXXXXXX-XXXXXXXX. RandomNumberGenerator
            // (the CSPRNG) supplies the bytes; Otp.NET's Base32 encoder formats them.
            var bytes  = System.Security.Cryptography.RandomNumberGenerator.GetBytes(10);   // 80 bits
            // Ten bytes are 80 bits, which Base32 encodes in exactly 16 characters, split 8 and 8
            // around a hyphen.
            var text   = Base32Encoding.ToString(bytes).Replace("=", "");   // 16 chars
            var code   = text.Substring(0, 8) + "-" + text.Substring(8, 8);
            plain.Add(code);
            hashes.Add(BCrypt.Net.BCrypt.HashPassword(code, workFactor: 6));
        }
        return (plain, hashes);
    }

    public bool TryConsumeRecoveryCode(IReadOnlyList<string> hashes, string code, out List<string> remaining)
    {
        remaining = hashes.ToList();
        // Upper-casing lets a code typed in lower case match the upper-case Base32 it was hashed
        // from. The hyphen must still be typed, because the hash covers the hyphenated form.
        var normalized = code.Trim().ToUpperInvariant();
        for (var i = 0; i < remaining.Count; i++)
        {
            // Each Verify is a full bcrypt computation, so a code that matches nothing costs one
            // check per stored hash, ten for a default set.
            if (BCrypt.Net.BCrypt.Verify(normalized, remaining[i]))
            {
                remaining.RemoveAt(i);      // single-use — the caller persists `remaining`
                return true;
            }
        }
        return false;
    }
}
