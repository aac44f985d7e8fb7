/*
 * Verifies a license key JWT offline with BouncyCastle and turns its claims into a LicensePayload.
 * The embedded PEM is parsed once into a shared key through a Lazy field with
 * ExecutionAndPublication. Concurrent first callers wait for that single load, and a load that
 * throws has its exception cached and rethrown on later accesses. Checks run in a fixed order:
 * three segments, an RS256 header, the RSA signature, then the required claims and the tier. Any
 * failure throws before a payload is built.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// Validates RS256 license JWTs. The public key is embedded as an assembly resource so the
/// binary is fully self-contained — no filesystem dependency, no AppContext.BaseDirectory issues.
/// Hard-fails if the embedded resource is missing.
/// </summary>
internal static class LicenseJwtValidator
{
    /// <summary>Assembly resource name — declared as &lt;EmbeddedResource&gt; in the .csproj.</summary>
    private const string EmbeddedKeyResourceName =
        "Syvanex.TeldaBex.Core.Licensing.license_signing_public_key.pem";

    // Loaded once on first use; throws if the embedded resource is missing or malformed.
    private static readonly Lazy<AsymmetricKeyParameter> _publicKey =
        new(LoadEmbeddedPublicKey, LazyThreadSafetyMode.ExecutionAndPublication);


    // -----------------------------------------------------------------------

    internal static LicensePayload Validate(string jwt)
        => Validate(jwt, _publicKey.Value);

    /// <summary>
    /// Passing a key directly skips the embedded resource entirely, so this overload runs even when
    /// that resource is absent.
    /// </summary>
    internal static LicensePayload Validate(string jwt, AsymmetricKeyParameter publicKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jwt);

        // The token is trimmed first, so a pasted key with surrounding whitespace or a trailing
        // newline still splits into clean segments.
        var parts = jwt.Trim().Split('.');
        if (parts.Length != 3)
            throw new LicenseException("License key is not a valid JWT (expected 3 parts).");

        // Verify alg == RS256 before verifying signature
        using var header = JsonDocument.Parse(DecodeBase64Url(parts[0]));
        // A missing alg gives null and fails the case-insensitive comparison. "rs256" passes, but
        // "none" or "HS256" is refused before any signature work.
        var alg = header.RootElement.TryGetProperty("alg", out var algEl) ? algEl.GetString() : null;
        if (!string.Equals(alg, "RS256", StringComparison.OrdinalIgnoreCase))
            throw new LicenseException($"License key uses unsupported algorithm '{alg}'. Expected RS256.");

        // Verify RS256 signature over header.payload
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var signature = FromBase64Url(parts[2]);

        // SHA256withRSA checks a PKCS#1 v1.5 signature with SHA-256 over the ASCII bytes of the
        // first two segments exactly as received, so any changed character in either segment
        // fails.
        var verifier = SignerUtilities.GetSigner("SHA256withRSA");
        verifier.Init(forSigning: false, publicKey);
        verifier.BlockUpdate(signingInput, 0, signingInput.Length);
        if (!verifier.VerifySignature(signature))
            throw new LicenseException("License key signature is invalid.");

        // Parse and validate payload claims
        var payloadJson = Encoding.UTF8.GetString(FromBase64Url(parts[1]));
        using var payloadDoc = JsonDocument.Parse(payloadJson);
        var claims = payloadDoc.RootElement;

        // Each required claim throws its own LicenseException naming the claim, and a JSON null
        // value counts as missing.
        var sub = GetString(claims, "sub") ?? throw new LicenseException("License key missing 'sub' claim.");
        var email = GetString(claims, "email") ?? throw new LicenseException("License key missing 'email' claim.");
        var tier = GetString(claims, "tier") ?? throw new LicenseException("License key missing 'tier' claim.");
        var jti = GetString(claims, "jti") ?? throw new LicenseException("License key missing 'jti' claim.");
        var expUnix = GetLong(claims, "exp") ?? throw new LicenseException("License key missing 'exp' claim.");
        var iatUnix = GetLong(claims, "iat") ?? throw new LicenseException("License key missing 'iat' claim.");
        // Absent or out-of-range caps default to 10000 and apiEnabled defaults to true, so a key
        // without these claims gets those values.
        var maxCert = GetInt(claims, "maxCertificates") ?? 10000;
        var maxDep = GetInt(claims, "maxDeploymentTargets") ?? 10000;
        var apiEnabled = GetBool(claims, "apiEnabled") ?? true; // default true when the claim is absent
        var boundSiteId = GetString(claims, "siteId");

        // Only Pro is accepted, compared without regard to case, while Tier keeps the spelling
        // from the token, for example "pro".
        if (!string.Equals(tier, "Pro", StringComparison.OrdinalIgnoreCase))
            throw new LicenseException($"License key tier '{tier}' is not recognised. Expected 'Pro'.");

        // exp and iat are Unix seconds, converted here to UTC DateTime values.
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(iatUnix).UtcDateTime;

        // A blank siteId becomes null and any other is trimmed, so BoundSiteId is either null or
        // non-blank.
        return new LicensePayload(sub, email, tier, issuedAt, expiresAt, jti, maxCert, maxDep,
            string.IsNullOrWhiteSpace(boundSiteId) ? null : boundSiteId.Trim(),
            ApiEnabled: apiEnabled);
    }

    // -----------------------------------------------------------------------

    /// <summary>
    /// Load the license-signing public key from the embedded assembly resource.
    /// Throws <see cref="InvalidOperationException"/> if the resource is absent, which
    /// indicates a build/deployment defect (the .pem must be an EmbeddedResource in the .csproj).
    /// </summary>
    private static AsymmetricKeyParameter LoadEmbeddedPublicKey()
    {
        var asm = Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream(EmbeddedKeyResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded license public key resource '{EmbeddedKeyResourceName}' not found.");
        using var reader = new StreamReader(stream);
        var pemReader = new PemReader(reader);
        // ReadObject returns the first PEM object in the stream. A stream with none gives null,
        // which is reported as a parse failure.
        return (AsymmetricKeyParameter)(pemReader.ReadObject()
            ?? throw new InvalidOperationException("Failed to parse embedded license public key."));
    }

    private static string DecodeBase64Url(string base64url)
        => Encoding.UTF8.GetString(FromBase64Url(base64url));

    /// <summary>
    /// Base64url drops padding. A length of 2 or 3 mod 4 gets "==" or "=" back, and 0 needs none. A
    /// length of 1 mod 4 can never be valid base64, so FromBase64String throws FormatException.
    /// </summary>
    private static byte[] FromBase64Url(string base64url)
    {
        var padded = base64url.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }

    private static string? GetString(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) ? v.GetString() : null;

    private static int? GetInt(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// The kind check comes first because GetBoolean throws for any other kind. A string "true"
    /// therefore reads as null, and the caller's default applies.
    /// </summary>
    private static bool? GetBool(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : null;

    private static long? GetLong(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : null;
}

/// <summary>
/// sub maps to LicensedTo, email to LicenseeEmail and jti to LicenseId.
/// </summary>
internal sealed record LicensePayload(
    string LicensedTo,
    string LicenseeEmail,
    string Tier,
    DateTime IssuedAt,
    DateTime ExpiresAt,
    string LicenseId,
    int MaxCertificates,
    int MaxDeploymentTargets,
    string? BoundSiteId = null,
    bool ApiEnabled = true);
