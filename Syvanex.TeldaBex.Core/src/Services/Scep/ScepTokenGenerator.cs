/*
 * One-time SCEP challenge passwords and their stored form. A token is 16 random bytes as 32
 * upper-case hex characters (the NDES shape, and PrintableString-safe for a CSR's
 * challengePassword). Only the lower-case hex SHA-256 of its UTF-8 text is stored (64 characters).
 */
using System.Security.Cryptography;
using System.Text;

namespace Syvanex.TeldaBex.Core.Services.Scep;

public static class ScepTokenGenerator
{
    public static string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}

public static class ScepTokenHasher
{
    public static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
