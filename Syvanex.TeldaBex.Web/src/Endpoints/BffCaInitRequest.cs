namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>BFF CA provisioning request.</summary>
internal sealed record BffCaInitRequest(
    string? CommonName,
    string? Organization,
    string? OrganizationalUnit,
    string? Country,
    string? State,
    string? Locality,
    string? KeyAlgorithm,
    string? KeyStorageProvider,
    int? ValidityYears,
    string? BaseUrl,
    string? KeyStoragePath);
