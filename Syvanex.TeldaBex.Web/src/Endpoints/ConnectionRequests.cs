/*
 * Immutable positional request records; device settings stay a raw JSON string for later parsing,
 * and trailing parameters default to null when omitted.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record TestConnectionRequest(
    string Type,
    string ConfigJson,
    Guid? CredentialId = null);

internal sealed record KempDiscoverRequest(
    string ConfigJson,
    Guid? CredentialId = null);

internal sealed record IvantiDiscoverRequest(
    string ConfigJson,
    Guid? CredentialId = null);

internal sealed record IisDiscoverRequest(
    string ConfigJson,
    Guid? CredentialId = null);

/// <summary>
/// Unlike TestConnectionRequest, Type is optional here; it sits before CredentialId, so positional
/// construction must supply it first.
/// </summary>
internal sealed record WindowsDiscoverRequest(
    string ConfigJson,
    string? Type = null,
    Guid? CredentialId = null);

internal sealed record SplunkDiscoverRequest(
    string ConfigJson,
    Guid? CredentialId = null);

internal sealed record FortinetDiscoverRequest(
    string ConfigJson,
    Guid? CredentialId = null);
