/*
 * Carries the inputs for setting up a certificate authority: subject name parts where only the
 * common name is required, an Rsa4096 default key, ten-year validity, key storage choice and path,
 * and base URL.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Models;

public sealed class CaInitRequest
{
    public required string CommonName { get; init; }
    public string? Organization { get; init; }
    public string? OrganizationalUnit { get; init; }
    public string? Country { get; init; }
    public string? State { get; init; }
    public string? Locality { get; init; }
    public KeyAlgorithm KeyAlgorithm { get; init; } = KeyAlgorithm.Rsa4096;
    public int ValidityYears { get; init; } = 10;
    public KeyStorageProvider KeyStorageProvider { get; init; }
    public required string BaseUrl { get; init; }
    public string? KeyStoragePath { get; init; }
}
