/*
 * Verifies a call-home authorization JWT offline and turns its payload into an AuthorizationToken.
 * Validate splits the token and gets a fresh RSA public key from LoadPublicKey, which prefers a
 * caller-supplied PEM and otherwise uses the embedded resource. It checks the RS256 signature over
 * the first two segments, and only after that passes does it decode and read the claims.
 * FromBase64Url restores the padding that base64url drops, so the standard decoder accepts each
 * segment.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// Validates the RS256 authorization token returned by the call-home server.
/// The token is a fresh, short-lived signed grant carrying siteId, tolerance days
/// and per-capability entitlements.
///
/// This validator verifies an RS256 JWT offline against the public key that is
/// embedded in this binary (or a caller-supplied override).
/// </summary>
public static class AuthorizationTokenValidator
{
    /// <summary>
    /// The call-home signing public key is embedded as an assembly resource.
    /// </summary>
    private const string EmbeddedKeyResourceName =
        "Syvanex.TeldaBex.Core.Licensing.license_signing_public_key.pem";

    /// <summary>
    /// Validate a RS256 JWT authorization token offline. Throws LicenseException on
    /// a malformed token or a bad signature.
    ///
    /// It verifies the signature locally and returns the parsed token.
    /// </summary>
    public static AuthorizationToken Validate(string jwt, string? overridePublicKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jwt);

        // Split into exactly 3 parts by '.'
        var parts = jwt.Split('.');
        // Any count other than three, such as a token with an extra trailing segment, is refused
        // before any key is loaded or any bytes are decoded.
        if (parts.Length != 3)
            throw new LicenseException("Authorization token is not a valid JWT (expected 3 parts).");

        // The caller owns the RSA object LoadPublicKey returns, and using disposes it whether
        // Validate returns or throws. A malformed override PEM or a missing embedded resource
        // throws from this call.
        using var rsa = LoadPublicKey(overridePublicKeyPem);

        // Verify signature over the raw header.payload ASCII bytes.
        var signingInputBytes = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var signatureBytes    = FromBase64Url(parts[2]);

        // PKCS#1 v1.5 padding with SHA-256 is the RS256 scheme. Claims are read only after this
        // check passes, so no part of an unverified payload reaches the returned token.
        if (!rsa.VerifyData(signingInputBytes, signatureBytes,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new LicenseException("Authorization token signature is invalid.");

        // Parse claims from the payload segment.
        var payloadJson = Encoding.UTF8.GetString(FromBase64Url(parts[1]));
        using var doc   = JsonDocument.Parse(payloadJson);
        var root        = doc.RootElement;

        // Str and Num close over root and fall back to "" and 0 for absent claims. A Num of 0
        // turns into the Unix epoch, so a token without notAfter gets the epoch as its NotAfter.
        string Str(string key) =>
            root.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";

        long Num(string key) =>
            root.TryGetProperty(key, out var v) && v.TryGetInt64(out var n) ? n : 0L;

        // Entitlements is an object of string→number.
        var entitlements = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // An entitlements claim that is absent or not an object leaves the dictionary empty rather
        // than failing validation.
        if (root.TryGetProperty("entitlements", out var entEl)
            && entEl.ValueKind == JsonValueKind.Object)
        {
            // Keys compare case-insensitively, so "maxCertificates" and "MAXCERTIFICATES" share
            // one entry and the later property overwrites the earlier one.
            foreach (var prop in entEl.EnumerateObject())
            {
                // The Number check comes first because TryGetInt32 throws on non-number elements,
                // so strings and nested objects are skipped. Fractional or out-of-range numbers
                // fail TryGetInt32 and are skipped as well.
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var cap))
                    entitlements[prop.Name] = cap;
            }
        }

        // A blank or absent status becomes "unknown". RawToken is the exact, untrimmed input
        // string.
        return new AuthorizationToken(
            ProductId:         Str("productId"),
            LicenseId:         Str("licenseId"),
            SiteId:            Str("siteId"),
            ActivationId:      Str("activationId"),
            Status:            string.IsNullOrWhiteSpace(Str("status")) ? "unknown" : Str("status"),
            Tier:              Str("tier"),
            Entitlements:      entitlements,
            LicenseExpiresAt:  DateTimeOffset.FromUnixTimeSeconds(Num("licenseExpiresAt")),
            IssuedAt:          DateTimeOffset.FromUnixTimeSeconds(Num("iat")),
            NotAfter:          DateTimeOffset.FromUnixTimeSeconds(Num("notAfter")),
            NextCheckAfter:    DateTimeOffset.FromUnixTimeSeconds(Num("nextCheckAfter")),
            ToleranceDays:     (int)Num("toleranceDays"),
            Nonce:             Str("nonce"),
            RawJwt:            jwt);
    }

    // ---- Helpers ------------------------------------------------------------

    /// <summary>
    /// Load the authorization signing public key.
    ///
    /// Priority order:
    /// 1. <paramref name="overridePem"/> if provided.
    /// 2. Assembly embedded resource at
    ///    <c>Syvanex.TeldaBex.Core.Licensing.license_signing_public_key.pem</c>.
    /// </summary>
    private static RSA LoadPublicKey(string? overridePem)
    {
        // 1. Caller-supplied PEM.
        if (!string.IsNullOrWhiteSpace(overridePem))
        {
            // Any non-whitespace override wins, and ImportFromPem throws if it holds no usable
            // key. In that case the embedded key is never tried.
            var rsa = RSA.Create();
            rsa.ImportFromPem(overridePem.AsSpan());
            return rsa;
        }

        // 2. Embedded assembly resource.
        var asm  = Assembly.GetExecutingAssembly();
        // GetManifestResourceStream returns null for an unknown name, and the ?? turns that into
        // an InvalidOperationException that names the resource.
        using var stream = asm.GetManifestResourceStream(EmbeddedKeyResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded license public key resource '{EmbeddedKeyResourceName}' not found.");
        using var reader = new StreamReader(stream);
        var pem  = reader.ReadToEnd();
        var rsa2 = RSA.Create();
        rsa2.ImportFromPem(pem.AsSpan());
        return rsa2;
    }

    private static byte[] FromBase64Url(string s)
    {
        // Restore standard base64: replace URL chars and add padding.
        s = s.Replace('-', '+').Replace('_', '/');
        // Example: a 22-character segment gets "==" to reach 24 characters, and a 23-character one
        // gets "=". A length that is 0 mod 4 is left as is.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }
}
