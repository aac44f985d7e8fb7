/*
 * Immutable record naming a virtual service by address, port and protocol, with an optional
 * nickname and the certificate file it should use.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Describes the virtual service that a KEMP certificate is expected to bind to.
/// The address, port and protocol must be supplied by the caller.
/// </summary>
public sealed record KempSelectedVirtualService
{
    public required string Address { get; init; }

    public required int Port { get; init; }

    public required string Protocol { get; init; }

    public string? NickName { get; init; }

    public string? ExpectedCertFile { get; init; }
}
